using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Routing;

namespace SabioAPI.RalbeTia.ApiErp;

/// <summary>
/// El catálogo vivo de la API: lo que los propios endpoints se anuncian a sí mismos en su metadata
/// (<c>ApiExplorer</c>/<c>IApiDescriptionGroupCollectionProvider</c>), en vez de una lista escrita a
/// mano que se pudre con cada cambio.
///
/// El catálogo se arma una sola vez, la primera vez que se pide, leyendo esa metadata: cualquier acción
/// nueva aparece sola la próxima vez que arranca el servidor.
/// </summary>
public sealed partial class CatalogoApi
{
    // Rutas que nunca van al modelo: auth/token/consola-sql/playground y la configuración del servidor.
    private static readonly string[] Vedadas =
    [
        "ralbetia",
        "mcp",
        "auth",
        "login",
        "logout",
        "token",
        "admin",
        "health",
        "hubs",
        "swagger",
        "webhook",
        "webhooks",
        "oauth",
        "debug",
        "consola-sql",
        "playground",
        "config/",
        "configuracion-servidor",
        "configuracion-remota",
        "remote-config",
        "suscripcion",
        "zernio",
        "whatsapp"
    ];

    /// <summary>Palabras sensibles: una ruta que las contiene queda fuera del catálogo.</summary>
    [GeneratedRegex("clave|password|contrasen|secret|token|credencial|certificado|cert/|apikey|api-key|llave|mfa|totp|2fa", RegexOptions.IgnoreCase)]
    private static partial Regex Sensibles();

    private static readonly HashSet<string> VerbosDeConsulta = new(StringComparer.OrdinalIgnoreCase)
    {
        "consultar", "consulta", "buscar", "busqueda", "buscador", "listar", "listado", "lookups", "filtrar",
        "previsualizar", "preview", "calcular", "reglas", "resumen", "detalle", "obtener", "ver", "validar",
        "simular", "estadisticas", "totales", "saldos", "pendientes", "disponibles"
    };

    private static readonly HashSet<string> VerbosDeEscritura = new(StringComparer.OrdinalIgnoreCase)
    {
        "grabar", "guardar", "eliminar", "borrar", "anular", "aplicar", "desaplicar", "generar", "regenerar",
        "procesar", "importar", "cerrar", "abrir", "reset", "resetear", "limpiar", "migrar", "crear", "alta",
        "baja", "publicar", "disparar", "reintentar", "confirmar", "aprobar", "rechazar", "conectar",
        "desconectar", "autorizar", "finalizar", "cambiar", "modificar", "ajustar", "actualizar", "marcar",
        "reimprimir", "imprimir", "enviar", "sincronizar", "ejecutar", "mover", "copiar", "duplicar", "asignar",
        "desasignar", "cancelar", "subir", "cargar", "registrar", "agregar", "quitar", "sacar", "editar",
        "renombrar", "restaurar", "revertir", "friar", "pagar", "cobrar", "facturar"
    };

    private static readonly HashSet<string> Vacias = new(StringComparer.Ordinal)
    {
        "los", "las", "del", "con", "para", "por", "que", "una", "uno", "unos", "unas", "como", "este", "esta",
        "esos", "esas", "sus", "mis", "todo", "todos", "todas", "hay", "ver", "dame", "quiero", "necesito", "lista"
    };

    private readonly IApiDescriptionGroupCollectionProvider _explorer;
    private List<EndpointApi>? _endpoints;
    private readonly object _puerta;

    /// <summary>
    /// Un endpoint tal como se le explica al modelo. <see cref="Lee"/> dice si es una consulta o una
    /// escritura: un GET lee salvo que algún segmento de la ruta tenga un verbo de escritura; un POST lee
    /// solo si su último segmento tiene un verbo de consulta y ninguno de escritura; todo lo demás escribe.
    /// </summary>
    public sealed record EndpointApi(
        string Metodo,
        string Ruta,
        bool Lee,
        string? Nombre,
        IReadOnlyList<string> Tags,
        string? Resumen,
        string? Roles,
        IReadOnlyList<(string Nombre, string Tipo, string Origen)> Parametros,
        (string Tipo, IReadOnlyList<string> Propiedades)? Cuerpo)
    {
        /// <summary>
        /// Built once per record, so every search scans this precomputed text without recomputing
        /// it. It holds the route with '/' and '-' turned into spaces, plus the name, tags,
        /// summary, parameter names and body properties, all run through Normalizar. For example,
        /// "/api/nóminas/listar-pendientes" contributes "api nominas listar pendientes".
        /// </summary>
        public string Indice { get; } = Normalizar(string.Join(
            ' ',
            new[] { Ruta.Replace('/', ' ').Replace('-', ' '), Nombre ?? string.Empty, string.Join(' ', Tags), Resumen ?? string.Empty }
                .Concat(Parametros.Select(p => p.Nombre)).Concat(Cuerpo?.Propiedades ?? [])));
    }

    public CatalogoApi(IApiDescriptionGroupCollectionProvider explorer)
    {
        _explorer = explorer;
        _puerta = new object();
    }

    /// <summary>
    /// Placeholder segments such as "{id}" are dropped so a parameter name never decides the class.
    /// Words only split on '-' and '_', so "listarPendientes" is one word and matches neither set.
    /// Any method other than GET or POST always writes, and so does a POST with no literal segment.
    /// </summary>
    private static bool Lee(string metodo, string rutaMin)
    {
        List<string> tramos = [.. rutaMin.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(t => !t.StartsWith('{'))];
        if (metodo == "GET")
        {
            return !tramos.SelectMany(Palabras).Any(VerbosDeEscritura.Contains);
        }

        if (metodo != "POST" || tramos.Count == 0)
        {
            return false;
        }

        List<string> ultimo = [.. Palabras(tramos[^1])];
        return ultimo.Any(VerbosDeConsulta.Contains) && !ultimo.Any(VerbosDeEscritura.Contains);
    }

    private static IEnumerable<string> Palabras(string tramo) =>
        tramo.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Lee compares the method ordinally against "GET" and "POST", so lowercase input has to be
    /// raised first.
    /// </summary>
    public static bool EsConsulta(string metodo, string ruta) => Lee(metodo.ToUpperInvariant(), ruta);

    /// <summary>
    /// Todos los endpoints API que no están vedados. El <see cref="_explorer"/> ya contiene una entrada por
    /// verbo HTTP de cada acción, así que acá bastan ruta, verbo y metadata.
    /// </summary>
    public IReadOnlyList<EndpointApi> Endpoints
    {
        get
        {
            // Fast path without the lock. Once published, the list is never replaced or mutated.
            if (_endpoints is not null)
            {
                return _endpoints;
            }

            // Armar runs at most once: a thread that waited on the lock finds the list already set
            // by `??=`.
            lock (_puerta)
            {
                return _endpoints ??= Armar();
            }
        }
    }

    /// <summary>
    /// Endpoints puntuados por relevancia. Ante el mismo puntaje va primero la lectura
    /// (<see cref="EndpointApi.Lee"/>) y después la ruta más corta.
    /// </summary>
    public IReadOnlyList<EndpointApi> Buscar(string consulta, bool incluirEscritura, int maximo = 8)
    {
        // Words under 3 characters and stop words are dropped, and Distinct keeps a repeated word
        // from scoring twice. If nothing survives, the catalog is not touched at all.
        List<string> palabras = [.. Normalizar(consulta).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 3 && !Vacias.Contains(p)).Distinct()];
        if (palabras.Count == 0)
        {
            return [];
        }

        return [.. Endpoints
            .Where(e => incluirEscritura || e.Lee)
            .Select(e => (Endpoint: e, Puntaje: palabras.Sum(p => Puntos(e, p))))
            .Where(x => x.Puntaje > 0)
            .OrderByDescending(x => x.Puntaje)
            // Ante un empate, primero la lectura: que el empate se resuelva hacia escribir es inventarle
            // intención al modelo.
            .ThenBy(x => x.Endpoint.Lee ? 0 : 1)
            .ThenBy(x => x.Endpoint.Ruta.Length)
            .Take(maximo)
            .Select(x => x.Endpoint)];
    }

    public EndpointApi? Encontrar(string metodo, string ruta)
    {
        // Sin query: /api/terminos/previsualizar?ordenId=… y GET /api/terminos/previsualizar son el mismo
        // endpoint, y es lo que el modelo escribe cuando copia la llamada de un resultado anterior.
        string limpia = "/" + ruta.Split('?')[0].Trim().Trim('/');
        // Returns the first match in ordinal route order. Where a literal and a placeholder sit in
        // the same segment, the literal sorts first because '{' comes after the letters.
        return Endpoints.FirstOrDefault(e => e.Metodo.Equals(metodo, StringComparison.OrdinalIgnoreCase)
            && Coincide(e.Ruta, limpia));
    }

    public static string Describir(EndpointApi e)
    {
        var s = new StringBuilder();

        s.Append(e.Metodo).Append(' ').Append(e.Ruta)
            .Append(e.Lee ? " · lee" : (Tools.ApiErpGrabarTool.EnListaBlanca(e.Metodo, e.Ruta) ? " · GRABA (con api_erp_grabar)" : " · GRABA"));

        // El Resumen es lo que el endpoint dice de sí mismo; el nombre sirve cuando el Resumen no está.
        if (!string.IsNullOrWhiteSpace(e.Resumen))
        {
            s.Append(" — ").Append(e.Resumen.Trim());
        }
        else if (!string.IsNullOrWhiteSpace(e.Nombre))
        {
            s.Append(" (").Append(e.Nombre).Append(')');
        }

        if (e.Tags.Count > 0)
        {
            s.Append(" [").Append(string.Join(", ", e.Tags)).Append(']');
        }

        if (!string.IsNullOrWhiteSpace(e.Roles))
        {
            s.Append(" · roles ").Append(e.Roles);
        }

        s.Append('\n');

        // Cada parámetro con su tipo y su origen (ruta, query o encabezado).
        if (e.Parametros.Count > 0)
        {
            s.Append("    parámetros: ").Append(string.Join(", ", e.Parametros.Select(p => $"{p.Nombre} ({p.Tipo}, {p.Origen})"))).Append('\n');
        }

        if (e.Cuerpo is { } cuerpo)
        {
            s.Append("    cuerpo ").Append(cuerpo.Tipo).Append(": ").Append(string.Join(", ", cuerpo.Propiedades)).Append('\n');
        }

        return s.ToString();
    }

    private List<EndpointApi> Armar()
    {
        List<EndpointApi> bruto = [];

        foreach (ApiDescription d in _explorer.ApiDescriptionGroups.Items.SelectMany(g => g.Items))
        {
            // A missing method counts as GET, which then reads unless a write verb shows up.
            string metodo = (d.HttpMethod ?? "GET").ToUpperInvariant();
            // An empty relative path ends up as "/" and is skipped just below.
            string ruta = "/" + (d.RelativePath ?? string.Empty).Split('?')[0].Trim('/');
            string rutaMin = ruta.TrimStart('/').ToLowerInvariant();
            string sinApi = rutaMin.StartsWith("api/", StringComparison.Ordinal) ? rutaMin["api/".Length..] : rutaMin;

            // Vedadas is matched as a prefix of the route without its leading slash, and also
            // without a leading "api/" segment. Sensibles matches anywhere in it.
            if (ruta == "/" || Vedadas.Any(v => rutaMin.StartsWith(v, StringComparison.Ordinal) || sinApi.StartsWith(v, StringComparison.Ordinal)) || Sensibles().IsMatch(rutaMin))
            {
                continue;
            }

            bool lee = Lee(metodo, rutaMin);

            IList<object> meta = d.ActionDescriptor.EndpointMetadata;
            string? nombre = meta.OfType<IEndpointNameMetadata>().FirstOrDefault()?.EndpointName;
            List<string> tags = [.. meta.OfType<ITagsMetadata>().SelectMany(t => t.Tags).Distinct()];
            string? resumen = meta.OfType<IEndpointSummaryMetadata>().FirstOrDefault()?.Summary
                ?? meta.OfType<IEndpointDescriptionMetadata>().FirstOrDefault()?.Description;
            // Roles from every authorize attribute are merged. An empty result becomes null below
            // so Describir omits it.
            string roles = string.Join(",", meta.OfType<IAuthorizeData>().Select(a => a.Roles).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct());

            List<(string Nombre, string Tipo, string Origen)> parametros = [];
            (string Tipo, IReadOnlyList<string> Propiedades)? cuerpo = null;

            foreach (ApiParameterDescription p in d.ParameterDescriptions)
            {
                // A parameter with no source is shown as query.
                string origen = p.Source?.Id ?? "Query";

                // Cancellation/HttpContext/los de Microsoft no se llenan a mano.
                if (origen is "Services" or "Special" || p.Type is null || EsInterno(p.Type))
                {
                    continue;
                }

                // Only one body is kept; if several parameters come from body or form, the last
                // one wins.
                if (origen is "Body" or "Form" or "FormFile")
                {
                    cuerpo = (NombreTipo(p.Type), Propiedades(p.Type));
                }
                else
                {
                    // Any source other than Path or Header is labelled query.
                    parametros.Add((p.Name, NombreTipo(p.Type), origen == "Path" ? "ruta" : (origen == "Header" ? "encabezado" : "query")));
                }
            }

            bruto.Add(new EndpointApi(metodo, ruta, lee, nombre, tags, resumen, roles == string.Empty ? null : roles, parametros, cuerpo));
        }

        // Dos entradas con el mismo verbo y la misma ruta son el mismo endpoint para el modelo: queda la
        // primera.
        return [.. bruto.GroupBy(e => e.Metodo + " " + e.Ruta, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(e => e.Ruta, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Scores one query word: 3 if it appears in the route, 2 if only elsewhere in the index, 1 if
    /// it is at least 6 characters and matches once its last two are cut off. For example,
    /// "facturas" scores 1 against "facturacion" through "factur". Matching is by substring, so
    /// "nomina" also hits "nominas".
    /// </summary>
    private static int Puntos(EndpointApi e, string palabra)
    {
        if (!e.Indice.Contains(palabra, StringComparison.Ordinal))
        {
            // Plural/diminutivo cerca de lo indexado vale algo menos que el término exacto.
            return palabra.Length >= 6 && e.Indice.Contains(palabra[..^2], StringComparison.Ordinal) ? 1 : 0;
        }

        bool enRuta = Normalizar(e.Ruta.Replace('/', ' ').Replace('-', ' ')).Contains(palabra, StringComparison.Ordinal);

        return enRuta ? 3 : 2;
    }

    /// <summary>
    /// Segment counts must be equal. A "{...}" segment accepts any value, and constraints like
    /// "{id:int}" are not checked. Literal segments compare ignoring case.
    /// </summary>
    private static bool Coincide(string plantilla, string ruta)
    {
        string[] a = plantilla.Trim('/').Split('/');
        string[] b = ruta.Trim('/').Split('/');
        if (a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].StartsWith('{') && a[i].EndsWith('}'))
            {
                continue;
            }
            if (!a[i].Equals(b[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every Microsoft.AspNetCore type except IFormFile is hidden from the model, not just the ones
    /// named here.
    /// </summary>
    private static bool EsInterno(Type t) =>
        t == typeof(CancellationToken) || typeof(Microsoft.AspNetCore.Http.HttpContext).IsAssignableFrom(t)
        || typeof(Microsoft.AspNetCore.Http.HttpRequest).IsAssignableFrom(t)
        || (t.Namespace?.StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal) == true && t != typeof(Microsoft.AspNetCore.Http.IFormFile));

    private static IReadOnlyList<string> Propiedades(Type t)
    {
        if (t.IsPrimitive || t == typeof(string) || t.IsEnum)
        {
            return [];
        }

        // A generic collection body is described by its element type alone, as "(lista de X)".
        if (t.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(t))
        {
            return ["(lista de " + NombreTipo(t.GetGenericArguments()[0]) + ")"];
        }

        // Only settable properties, capped at 40, in camelCase to match the JSON names ASP.NET
        // Core binds by default.
        return [.. t.GetProperties().Where(p => p.CanWrite).Take(40).Select(p => CamelCase(p.Name) + ": " + NombreTipo(p.PropertyType))];
    }

    private static string CamelCase(string nombre) => nombre.Length == 0 ? nombre : char.ToLowerInvariant(nombre[0]) + nombre[1..];

    private static string NombreTipo(Type t)
    {
        // Only Nullable<T> gets a "?". Nullable reference types show as their plain name.
        Type? nulable = Nullable.GetUnderlyingType(t);
        if (nulable is not null)
        {
            return NombreTipo(nulable) + "?";
        }

        return t == typeof(string) ? "texto"
            : t == typeof(int) || t == typeof(short) || t == typeof(long) ? "entero"
            : t == typeof(decimal) || t == typeof(double) || t == typeof(float) ? "número"
            : t == typeof(bool) ? "bool"
            : t == typeof(DateTime) || t == typeof(DateOnly) || t == typeof(DateTimeOffset) ? "fecha"
            : t.IsEnum ? "enum(" + string.Join("|", Enum.GetNames(t).Take(8)) + ")"
            : t.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(t) ? "lista<" + NombreTipo(t.GetGenericArguments()[0]) + ">"
            : t.IsArray ? "lista<" + NombreTipo(t.GetElementType()!) + ">"
            : t.Name;
    }

    /// <summary>Minúsculas y sin acentos: “nóminas” y “nominas” son el mismo término para el modelo.</summary>
    internal static string Normalizar(string texto)
    {
        // Null becomes empty. FormD splits "ó" into "o" plus a combining mark, which is dropped.
        // Every other non-letter, non-digit becomes a space, so "nóminas-pendientes" gives
        // "nominas pendientes". Runs of spaces are possible, so callers split with
        // RemoveEmptyEntries.
        string minusculas = (texto ?? string.Empty).ToLowerInvariant();
        string sinAcentos = minusculas.Normalize(NormalizationForm.FormD);
        var b = new StringBuilder(sinAcentos.Length);
        foreach (char c in sinAcentos)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                b.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
        }

        return b.ToString();
    }
}
