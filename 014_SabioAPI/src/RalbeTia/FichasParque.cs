using Comunes;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Permissions;
using SabioAPI.Services.Agenda;

namespace SabioAPI.RalbeTia;

/// <summary>
/// La biblioteca de fichas del equipo SABIO: los clientes del parque, como
/// los llama el contador. Sale de los MISMOS archivos que lee el bibliotecario
/// de Sabio (ClientFichaResolver); este lector solo pone la rúbrica encima.
///
/// ¿Por qué aparte, si ClientProfileStore ya lee esos archivos? Porque el
/// bibliotecario los busca por CUIT — le llegan en la pregunta —; las
/// operaciones declarativas (ENR11/ENR12) llegan con NOMBRE, o con el alias
/// de gestión del pago (ENR71). Y porque devuelve la toda rúbrica, no el
/// brief: el módulo quiere los módulos y los datos, y el brief los recorta.
///
/// Activo solo en modo equipo: con clientes reales interesa LA ficha de UNA
/// base, no un índice de todas.
/// </summary>
public sealed class FichasParque(IOptions<RalbeTiaOptions> options)
{
    /// <summary>
    /// Read on every call, so the value follows any options change that IOptions exposes.
    /// </summary>
    public bool Activo
    {
        get
        {
            return options.Value.ModoEquipoSabio;
        }
    }

    // La rúbrica de los clientes vive en features/agents/ (el disco) y se
    // toca sin reiniciar: se guarda a lo sumo diez minutos, y el disco se
    // mira a lo sumo cada diez minutos.
    private readonly object _candado = new();
    /// <summary>
    /// An expiry time, not a load time. MinValue forces the first call to read from disk.
    /// </summary>
    private (DateTime Cuando, List<Ficha> Fichas) _cache = (DateTime.MinValue, []);

    public FichasParque? Para(AgentPrincipal principal)
    {
        // Returns this same instance only when the principal is in team mode, otherwise null.
        return options.Value.EsModoEquipo(principal) ? this : null;
    }

    /// <summary>La ficha del cliente cuyo alias (o nombre de archivo) es el
    /// dicho. ENR71: el alias de gestión del pago en Cobros eléctricos.</summary>
    public Ficha? PorAlias(string? texto)
    {
        if (!Activo || string.IsNullOrWhiteSpace(texto)) return null;
        // Spaces are removed after normalizing, so "Electrica Tec" and "electricatec" compare
        // equal. Alias and file name are both tried.
        var buscado = Compacto(texto);
        return Todas().FirstOrDefault(f => Compacto(f.Alias) == buscado
            || Compacto(Path.GetFileNameWithoutExtension(f.Archivo)) == buscado);
    }

    /// <summary>La ficha del cliente cuyo nombre se PARECE al dicho, al
    /// nivel de escritura del oficio (AgendaParecidos.Puntaje): la
    /// declaración dice "eléctrct tec" y la ficha, "Eléctrica Técnica SRL".
    /// ENR11/ENR12: las operaciones arman las carpetas con el nombre de las
    /// Fichas de Clientes, no con palabras en cualquier orden.</summary>
    public Ficha? PorNombre(string? nombre)
    {
        // Scores in both directions and keeps the larger. Only a positive score counts. On a tie,
        // the first file in disk order wins.
        if (!Activo || string.IsNullOrWhiteSpace(nombre)) return null;
        return Todas()
            .Where(f => f.RazonSocial is { Length: > 0 })
            // En los dos sentidos: la ficha puede llevar de más (Limitada,
            // Asociación Vecinal …) y el dicho también.
            .Select(f => (Ficha: f, Puntaje: Math.Max(
                AgendaParecidos.Puntaje(f.RazonSocial!, nombre),
                AgendaParecidos.Puntaje(nombre, f.RazonSocial!))))
            .Where(x => x.Puntaje > 0)
            .OrderByDescending(x => x.Puntaje)
            .Select(x => x.Ficha)
            .FirstOrDefault();
    }

    private static string Compacto(string texto)
    {
        return AgendaParecidos.Normal(texto).Replace(" ", "");
    }

    /// <summary>Cada cliente del disco, guardado a lo sumo diez minutos: la
    /// rúbrica se toca sin reiniciar, y el disco se mira a lo sumo cada
    /// diez minutos.</summary>
    private List<Ficha> Todas()
    {
        lock (_candado)
        {
            // While the expiry is still ahead, the same list instance is returned. Callers must
            // not change it.
            if (_cache.Cuando > DateTime.UtcNow) return _cache.Fichas;
            var fichas = new List<Ficha>();
            // The read happens inside the lock, so concurrent callers wait for a single disk scan.
            foreach (var doc in ClientFichaResolver.ResolveAll(AppContext.BaseDirectory))
            {
                try
                {
                    // A file that cannot be read is skipped. Only IOException is caught here.
                    var ficha = Leer(doc.FullPath, doc.LogicalPath);
                    if (ficha is not null) fichas.Add(ficha);
                }
                catch (IOException)
                {
                }
            }
            // Even an empty result is cached for 10 minutes.
            _cache = (DateTime.UtcNow.AddMinutes(10), fichas);
            return fichas;
        }
    }

    // Lee solo el bloque de cabecera: acá se leen varios archivos por
    // pregunta, y un markdown huérfano sin cabecera no tiene que tirar
    // abajo la consulta.
    private static Ficha? Leer(string ruta, string logica)
    {
        // Only the first 120 lines are read, so a header longer than that is cut off.
        var lineas = File.ReadLines(ruta).Take(120).ToList();
        // A file whose first line is not "---" has no header and is ignored, returning null.
        if (lineas.Count == 0 || lineas[0].Trim() != "---") return null;

        var datos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var modulos = new List<string>();
        string? clave = null;
        foreach (var linea in lineas.Skip(1))
        {
            if (linea.Trim() == "---") break;
            // List items are kept only under modulos_activos; items under any other key are
            // dropped.
            if (linea.StartsWith("  - ", StringComparison.Ordinal) || linea.StartsWith("- ", StringComparison.Ordinal))
            {
                if (clave == "modulos_activos") modulos.Add(linea.Trim().TrimStart('-').Trim());
                continue;
            }
            var i = linea.IndexOf(':');
            // Indented lines and lines whose colon is at the start are skipped, so nested keys
            // never become top-level fields.
            if (i <= 0 || char.IsWhiteSpace(linea[0])) continue;
            var nombre = linea[..i].Trim();
            var valor = linea[(i + 1)..].Trim().Trim('"');
            // Un campo sin valor abre una lista: los módulos activos son una
            // de esas, y quedan como lista, no como un texto pelado.
            clave = valor.Length == 0 ? nombre : null;
            // With duplicate keys the last one wins.
            if (valor.Length > 0) datos[nombre] = valor;
        }

        // Without an alias field, the file name is used, so PorAlias can still match.
        var alias = datos.GetValueOrDefault("alias") ?? Path.GetFileNameWithoutExtension(ruta);
        return new Ficha(
            Alias: alias,
            Archivo: logica,
            RazonSocial: datos.GetValueOrDefault("razon_social"),
            Cuit: datos.GetValueOrDefault("cuit"),
            Datos: datos,
            Modulos: modulos);
    }

    /// <summary>Lo que el archivo estructurado dice de un cliente: la cabecera
    /// YAML entera, tal como la trae. No se confunde con ClientProfile.Dossier,
    /// que es un BRIEF — su fanal del bibliotecario para los humores —: acá se
    /// quiere el archivo completo, módulos activos incluidos.</summary>
    public sealed record Ficha(
        string Alias,
        string Archivo,
        string? RazonSocial,
        string? Cuit,
        IReadOnlyDictionary<string, string> Datos,
        IReadOnlyList<string> Modulos);
}
