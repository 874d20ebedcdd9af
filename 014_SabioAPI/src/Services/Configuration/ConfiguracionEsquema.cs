using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Comunes.Models;
using Newtonsoft.Json.Linq;
using SabioAPI.SabioIA.ConfigModels;

namespace SabioAPI.Services.Configuration;

// El mapa del esquema: qué clave es de qué archivo (ArchivoDe), la propiedad que la recibe y su tipo, qué etiqueta y texto lleva cada campo, cómo se valida, y el cálculo que tipa el valor justo antes de escribirlo.
public static class ConfiguracionEsquema
{
    // La raíz de las claves de IA, que viven en su archivo aparte.
    public const string RaizIa = "Settings:SabioIA";

    // Los tipos con los que se describe y valida cada campo.
    public const string TipoSiNo = "si-no";
    public const string TipoEntero = "entero";
    public const string TipoNumero = "numero";
    public const string TipoOpcion = "opcion";
    public const string TipoTexto = "texto";

    // Una clave es de IA si es la raíz o cuelga de ella; todo lo demás va al archivo general.
    public static bool EsDeIa(string clave) => clave.Equals(RaizIa, StringComparison.OrdinalIgnoreCase)
        || clave.StartsWith(RaizIa + ":", StringComparison.OrdinalIgnoreCase);

    public static string ArchivoDe(string clave) => EsDeIa(clave) ? "sabioai-appsettings.json" : "appsettings.json";

    // La propiedad y el tipo que recibe una clave. Las de IA se resuelven contra su clase de ajustes, sin los dos pedazos de la raíz.
    public static (PropertyInfo? Propiedad, Type? Tipo) Resolver(string clave)
    {
        string[] pedazos = clave.Split(':');
        // The two root segments are dropped: "Settings:SabioIA:Modelo" resolves "Modelo" against
        // SabioIASettings. The root key alone gives an empty path.
        return EsDeIa(clave) ? ConfigJson.Resolver(typeof(SabioIASettings), pedazos[2..]) : ConfigJson.Resolver(typeof(AppSettings), pedazos);
    }

    // Lo que se sabe de cada campo: de qué archivo es, su etiqueta (la de [Display], o su nombre partido en palabras), su descripción ([Description] o la de [Display]), qué tipo de dato pide, las opciones si es un enum, si es secreto y si está en el esquema.
    public static CampoConfig Describir(string clave)
    {
        (PropertyInfo? propiedad, Type? tipo) = Resolver(clave);

        string ultimo = clave[(clave.LastIndexOf(':') + 1)..];
        // Attributes are read only when the resolved property's JSON name matches the last
        // segment; otherwise, for example when the key ends in an array index, the label falls
        // back to the raw segment and there is no description.
        bool porVarilla = propiedad is not null && string.Equals(NombreJson(propiedad), ultimo, StringComparison.OrdinalIgnoreCase);

        DisplayAttribute? muestra = porVarilla ? propiedad!.GetCustomAttribute<DisplayAttribute>() : null;
        string? descripcion = porVarilla ? propiedad!.GetCustomAttribute<DescriptionAttribute>()?.Description ?? muestra?.Description : null;

        // Nullable types are unwrapped so that int? is described as an integer and an enum? gets
        // its options.
        Type? tipoDeVerdad = tipo is null ? null : Nullable.GetUnderlyingType(tipo) ?? tipo;
        string archivo = ArchivoDe(clave);

        return new CampoConfig(archivo, muestra?.Name ?? (porVarilla ? Separar(ultimo) : ultimo), descripcion, TipoDe(tipoDeVerdad), tipoDeVerdad is not null && tipoDeVerdad.IsEnum ? Enum.GetNames(tipoDeVerdad) : null, ConfiguracionViva.EsSecreto(clave), EnEsquema: tipo is not null);
    }

    // Valida el valor contra el tipo del campo. Una clave que no está en el esquema toma el tipo de su valor actual. Devuelve el motivo, o null si se acepta.
    public static string? Validar(string clave, string valor, string? actual)
    {
        if (valor is null)
            return null;

        CampoConfig campo = Describir(clave);
        if (!campo.EnEsquema)
            campo = campo with { Tipo = bool.TryParse(actual, out _) ? TipoSiNo : long.TryParse(actual, out _) ? TipoEntero : TipoTexto };

        return campo.Tipo switch
        {
            TipoSiNo when !bool.TryParse(valor, out _) => $"«{campo.Etiqueta}» va sí o no.",
            TipoEntero when !long.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) => $"«{campo.Etiqueta}» va un número entero.",
            TipoNumero when !decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out _) => $"«{campo.Etiqueta}» va un número (con punto decimal).",
            TipoOpcion when campo.Opciones is not null && !campo.Opciones.Contains(valor, StringComparer.OrdinalIgnoreCase) => $"«{campo.Etiqueta}» va uno de: {string.Join(", ", campo.Opciones)}.",
            _ => null,
        };
    }

    // Un sí o no se normaliza a la forma de bool («True» o «False»); lo demás vuelve tal cual le llegó.
    public static string? Normalizar(string clave, string? valor) => valor is not null && Describir(clave).Tipo == TipoSiNo && bool.TryParse(valor, out bool quieres) ? quieres.ToString() : valor;

    // Tipa el valor antes de escribirlo. Manda el tipo de la hoja que ya está (un texto sigue siendo texto); si no hay hoja, o es null, manda el del esquema. Lo que no se puede parsear se guarda como texto.
    public static JToken Tipar(string clave, string valor, JToken? existente)
    {
        // Order of precedence: a non-string, non-null leaf keeps its JSON type, a string leaf
        // stays text, and only a missing or null leaf uses the schema type. An array or object
        // leaf is treated as text.
        string? tipo = existente is JValue junto && junto.Type is not (JTokenType.Null or JTokenType.String) ? junto.Type switch { JTokenType.Boolean => TipoSiNo, JTokenType.Integer => TipoEntero, JTokenType.Float => TipoNumero, _ => TipoTexto } : existente is JValue enabla && enabla.Type == JTokenType.String ? TipoTexto : Describir(clave).Tipo;

        switch (tipo)
        {
            // A value that doesn't parse falls through to default and is stored as a string, so
            // writing "abc" to an integer leaf changes its JSON type.
            case TipoSiNo when bool.TryParse(valor, out bool quieres): return new JValue(quieres);
            case TipoEntero when long.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numero): return new JValue(numero);
            case TipoNumero when decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal decimo): return new JValue(decimo);
            default: return new JValue(valor);
        }
    }

    // Si el valor vivo ya concuerda con la hoja cargada del archivo, no hay nada que escribir.
    public static bool Mismo(JToken existente, string valor) => existente switch
    {
        JValue junto when junto.Type == JTokenType.Boolean => bool.TryParse(valor, out bool quieres) && quieres == junto.Value<bool>(),
        JValue junto when junto.Type is JTokenType.Integer or JTokenType.Float => decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal decimo) && decimo == junto.Value<decimal>(),
        JValue junto when junto.Type == JTokenType.String => junto.Value<string>() == valor,
        _ => false,
    };

    // Las propiedades CamelCase se parten en palabras: «DiscordOrquestador» pasa a ser «Discord orquestador». Un acrónimo completo queda como una sola palabra.
    private static string Separar(string nombre)
    {
        // "HTTPServer" splits before the last capital into "HTTP" and "Server", and "Retry3Times"
        // splits at "3T". All-uppercase words keep their case, and every word after the first is
        // lowercased.
        IEnumerable<string> palabras = Regex.Split(nombre, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")
            .Where(p => p.Length > 0)
            .Select((p, i) => i > 0 && !p.All(char.IsUpper) ? p.ToLowerInvariant() : p);

        return string.Join(' ', palabras);
    }

    // El tipo con el que se pinta y valida el campo, según el tipo de la propiedad: bool es el sí y el no, los enteros quieren un número sin parte decimal, el resto de los números pueden llevarla, y un enum es una lista de opciones. Un campo de un tipo que no encaja en ninguna (una lista, un objeto) queda como texto.
    private static string TipoDe(Type? tipo) => tipo switch
    {
        _ when tipo == typeof(bool) => TipoSiNo,
        _ when tipo == typeof(int) || tipo == typeof(long) || tipo == typeof(short) || tipo == typeof(byte) => TipoEntero,
        _ when tipo == typeof(decimal) || tipo == typeof(double) || tipo == typeof(float) => TipoNumero,
        _ when tipo is not null && tipo.IsEnum => TipoOpcion,
        _ => TipoTexto,
    };

    // El nombre con el que la propiedad va en el JSON.
    private static string NombreJson(PropertyInfo propiedad) => ConfigJson.NombreJson(propiedad);
}

// Lo que se sabe de cada campo para describirlo, validarlo y guardarlo.
public sealed record CampoConfig(string Archivo, string Etiqueta, string? Descripcion, string Tipo, IReadOnlyList<string>? Opciones, bool Secreto, bool EnEsquema);
