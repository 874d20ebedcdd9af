using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// Una copia del código del producto de la que leen las herramientas: la lista de sus archivos, cómo resolver una
/// ruta a uno de ellos y sus líneas, con los secretos tapados.
/// </summary>
public sealed class CopiaDeCodigo
{
    /// <summary>
    /// Prefijos de repositorio con que puede venir citada una ruta; al resolver se prueban sin ellos.
    /// </summary>
    private static readonly string[] PrefijosDeRepo = ["Brimetro-Go/erp/", "erp/"];

    // Por ruta, sin distinguir mayúsculas.
    private readonly Dictionary<string, string> _porRuta = new(StringComparer.OrdinalIgnoreCase);

    // Cuántas líneas tiene cada archivo ya leído.
    private readonly ConcurrentDictionary<string, int> _lineas = new(StringComparer.Ordinal);

    /// <summary>
    /// Paths are stored with '/' and deduplicated without regard to case. Of two spellings of one
    /// path the first given is kept, and Resolver returns that spelling.
    /// </summary>
    public CopiaDeCodigo(string raiz, string version, IEnumerable<string> archivos)
    {
        Raiz = raiz;
        Version = version;
        Archivos = archivos
            .Select(a => a.Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var archivo in Archivos)
        {
            _porRuta[archivo] = archivo;
        }
    }

    /// <summary>Carpeta de la copia.</summary>
    public string Raiz { get; }

    /// <summary>Versión de lo que se copió.</summary>
    public string Version { get; }

    public IReadOnlyList<string> Archivos { get; }

    /// <summary>
    /// Resuelve una ruta a un archivo de la copia: tal cual, o sin el prefijo del repositorio delante. No devuelve
    /// un archivo equivocado en silencio: si no está, devuelve null, y la copia ofrece qué se le parece.
    /// </summary>
    public string? Resolver(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
        {
            return null;
        }

        // Quotes, backticks and a leading "./" or "/" are stripped, so "`./API/X.cs`" resolves as
        // "API/X.cs".
        var n = ruta.Trim().Trim('`', '"', '\'').Replace('\\', '/').TrimStart('.', '/');
        if (_porRuta.TryGetValue(n, out var archivo))
        {
            return archivo;
        }

        // Only one prefix is removed, tried in listed order, so "Brimetro-Go/erp/" is checked
        // before the shorter "erp/".
        foreach (var prefijo in PrefijosDeRepo)
        {
            if (n.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase) && _porRuta.TryGetValue(n[prefijo.Length..], out archivo))
            {
                return archivo;
            }
        }

        return null;
    }

    /// <summary>
    /// Los archivos que se parecen a la ruta, por el nombre del archivo. No busca por contenido: es para decirle al
    /// agente "no está esto, pero sí estos" cuando el fuente se movió, y no para resolver por su cuenta.
    /// </summary>
    public IReadOnlyList<string> Parecidos(string ruta, int maximo = 8)
    {
        // A trailing '/' is dropped first, so "API/X.cs/" still looks for X.cs. A path with no
        // name gives an empty list.
        var nombre = Path.GetFileName(ruta.Replace('\\', '/').TrimEnd('/'));
        if (nombre.Length == 0)
        {
            return Array.Empty<string>();
        }

        // Primero los de nombre igual; después los que contienen el nombre sin extensión.
        var raiz = Path.GetFileNameWithoutExtension(nombre);

        var exacto = Archivos.Where(a => Path.GetFileName(a).Equals(nombre, StringComparison.OrdinalIgnoreCase));
        // Roots under three characters are not searched by containment, since "X.cs" would match
        // almost any name holding an x.
        var deRaiz = raiz.Length >= 3
            ? Archivos.Where(a => Path.GetFileName(a).Contains(raiz, StringComparison.OrdinalIgnoreCase))
            : [];

        // Exact matches come first. Distinct drops them from the containment set, and at most
        // maximo (8 by default) are returned.
        return exacto.Concat(deRaiz).Distinct(StringComparer.Ordinal).Take(maximo).ToList();
    }

    /// <summary>
    /// Las líneas del archivo, con los secretos tapados.
    /// </summary>
    public string[] Lineas(string ruta)
    {
        var lineas = File.ReadAllLines(Path.Combine(Raiz, ruta), Encoding.UTF8);

        // Tapado al leer, no al mostrar.
        for (var i = 0; i < lineas.Length; i++)
        {
            // Every caller, counts included, gets lines that are already masked.
            lineas[i] = SecretosDelCodigo.Tapar(lineas[i]);
        }

        // TryAdd keeps the first count, so a later read of a changed file does not update it.
        _lineas.TryAdd(ruta, lineas.Length);
        return lineas;
    }

    /// <summary>
    /// Cuántas líneas tiene el archivo, sin leerlo otra vez si ya se leyó. 0 si no se puede leer.
    /// </summary>
    public int ContarLineas(string ruta)
    {
        if (_lineas.TryGetValue(ruta, out var contadas))
        {
            return contadas;
        }

        try
        {
            return Lineas(ruta).Length;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Qué carpetas quiere leer el agente, separadas por coma: "API/Services/, Brimetro-Go-SPA/src/api-client/Clients/,
    /// Brimetro-Go/erp/". Prefijos del repositorio, como los devuelve codigo_archivos. Sin carpetas, pasa todo.
    /// </summary>
    public static Func<string, bool> FiltroDeCarpetas(string? carpetas)
    {
        // Slashes are trimmed and one is added back, so "API/Services" and "API/Services/" both
        // match inside that folder only, not "API/ServicesOld/".
        var prefijos = Partes(carpetas).Select(p => p.Replace('\\', '/').Trim('/') + "/").ToList();
        return prefijos.Count == 0
            ? _ => true
            : ruta => prefijos.Any(p => ruta.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Qué archivos quiere, sueltos o por patrón, separados por coma: "BancosService.cs,
    /// Comprobantes/**/*.cs, *.json". Sin comodines, basta con que la ruta contenga el texto. Con comodines, el
    /// patrón sin carpeta compara con el nombre del archivo, y con carpeta con la ruta entera.
    /// </summary>
    public static Func<string, bool> FiltroDeArchivos(string? patrones)
    {
        var filtros = Partes(patrones).Select(Patron).ToList();
        return filtros.Count == 0
            ? _ => true
            : ruta => filtros.Any(f => f(ruta));
    }

    private static Func<string, bool> Patron(string patron)
    {
        var p = patron.Replace('\\', '/').Trim('/');
        if (p.IndexOfAny(['*', '?']) < 0)
        {
            return ruta => ruta.Contains(p, StringComparison.OrdinalIgnoreCase);
        }

        var regex = new Regex(
            "^" + Regex.Escape(p).Replace(@"\*\*/", "(?:.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return p.Contains('/')
            ? ruta => regex.IsMatch(ruta)

            // Un patrón sin carpeta se prueba contra el nombre del archivo.
            : ruta => regex.IsMatch(Path.GetFileName(ruta));
    }

    /// <summary>
    /// Null gives no parts. Entries are trimmed and empty ones dropped: "a, ,b" gives a and b.
    /// </summary>
    private static IEnumerable<string> Partes(string? texto)
        => (texto ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
