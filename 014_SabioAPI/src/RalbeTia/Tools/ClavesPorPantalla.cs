using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Docs;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// ClavesPorPantalla.md: qué clave del web.config governa cada pantalla de
/// Escritorio (FORMUL) o página web (AALIAS), y qué pasa si la apunta.
///
/// Vive en el corpus de cerebros (PluginsIA/cerebros). Amarra la app DE VERDAD a
/// las resoluciones de OPCIÓN, y no pasa por el catálogo de pantallas: ese guarda
/// la localización de permisos y el web.config no se puede deducir de él.
///
/// Lo cachea por fecha de escritura (nunca cambia dentro de una corrida) en vez
/// de por contenido: el corpus se fotografía entero al abrir el turno, y releer
/// el archivo por cada tool call costaría lo mismo. Un regenerado a mitad de un
/// texto ya servido roza como mucho una línea del Efecto.
/// </summary>
public sealed class ClavesPorPantalla
{
    public const string RutaLogica = "PluginsIA/ClavesPorPantalla.md";

    private static readonly ConcurrentDictionary<string, (DateTime Fecha, ClavesPorPantalla Datos)> Cache = new();

    // «- `CLAVE` · tipo · default: X · el Escritorio …» / «- `CLAVE` · S/N …».
    // No se mira si cierra con mayúscula: el Efecto de mucha clave remite sola
    // a la que le sigue y acaba en minúscula.
    private static readonly Regex LineaClave = new("^- `([^`]+)`(.*)$", RegexOptions.Compiled);
    private static readonly Regex LineaFecha = new(@"^> Generado el (\S+)", RegexOptions.Compiled);

    public static ClavesPorPantalla? Cargar(IDocCorpus? corpus)
    {
        if (corpus is null || !corpus.TryResolve(RutaLogica, out string path)) return null;

        try
        {
            DateTime fecha = File.GetLastWriteTimeUtc(path);
            // A hit is reused only while the file's write time is unchanged; any rewrite of the
            // file forces a fresh parse on the next call.
            if (Cache.TryGetValue(path, out var hit) && hit.Fecha == fecha) return hit.Datos;

            ClavesPorPantalla datos = Parsear(File.ReadAllLines(path));
            // Concurrent callers may both parse and store; the last write wins, and both results
            // come from the same file date.
            Cache[path] = (fecha, datos);
            return datos;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// El Md no es de fiar: lo regenerará la SKILL. Por eso lee líneas sueltas y
    /// no anda un bloque de longitud fija: un bloque que deje de cuadrar se saltaría.
    /// </summary>
    private static ClavesPorPantalla Parsear(IEnumerable<string> lineas)
    {
        string fecha = "";
        string? seccion = null;        // escritorio | web, según el ##
        string? nombre = null;
        string? archivo = null;
        string? hereda = null;
        var formul = new List<string>();
        var claves = new List<Clave>();

        var escritorio = new List<Pantalla>();
        var web = new List<(Pantalla Pantalla, List<string> Formul)>();

        void Cerrar()
        {
            // Closing with no open screen does nothing, so calling it at every heading and at end
            // of file is harmless.
            if (nombre is null) return;

            var p = new Pantalla(nombre, archivo ?? "", hereda, claves);
            if (seccion == "escritorio") escritorio.Add(p);
            else if (seccion == "web") web.Add((p, formul));

            nombre = archivo = hereda = null;
            // New lists are created rather than cleared because the closed Pantalla and the web
            // tuple keep references to the old ones.
            formul = [];
            claves = [];
        }

        foreach (string l in lineas)
        {
            string t = l.TrimEnd();

            if (LineaFecha.Match(t) is { Success: true } fm)
            {
                // Only the first "Generado el" line counts; later ones are ignored.
                if (fecha.Length == 0) fecha = fm.Groups[1].Value;
                continue;
            }

            if (t.StartsWith("## ", StringComparison.Ordinal))
            {
                // A new "##" section closes the open screen first, so a screen never carries keys
                // from the next section.
                Cerrar();
                // Any section heading other than escritorio or web sets the section to null, and
                // every line up to the next "##" is skipped.
                seccion = t[3..].Trim().ToLowerInvariant() switch
                {
                    "escritorio" => "escritorio",
                    "web" => "web",
                    _ => null,
                };
                continue;
            }

            if (seccion is null) continue;

            if (t.StartsWith("### ", StringComparison.Ordinal))
            {
                // Each "###" heading closes the previous screen; lines before the first heading in
                // a section are dropped because the name is still null.
                Cerrar();
                nombre = t[4..].Trim();
                continue;
            }

            if (nombre is null) continue;

            if (t.StartsWith("archivo: ", StringComparison.Ordinal)) archivo = t[9..].Trim();
            else if (t.StartsWith("hereda: ", StringComparison.Ordinal)) hereda = t[8..].Trim();
            else if (t.StartsWith("formul: ", StringComparison.Ordinal))
                formul = t[8..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            else if (LineaClave.Match(t) is { Success: true } cm)
            {
                string resto = cm.Groups[2].Value;
                // «· <Efecto>» en una sola línea cuando ya no cabía al lado de
                // su tipo (CbeCotejoDigital): sin default, pero con Efecto.
                if (resto.StartsWith(" · ", StringComparison.Ordinal)) resto = resto[3..];
                // Split is capped at 3 so the Efecto keeps any further " · " inside it; "S/N ·
                // default: N · a · b" gives Tipo "S/N", Default "default: N", Efecto "a · b".
                string[] partes = resto.Length == 0 ? [] : resto.Split(" · ", 3);
                claves.Add(new Clave(
                    cm.Groups[1].Value,
                    partes.Length > 0 ? partes[0].Trim() : "",
                    partes.Length > 1 ? partes[1].Trim() : "",
                    partes.Length > 2 ? partes[2].Trim() : ""));
            }
        }

        // The final screen has no following heading, so it is closed here.
        Cerrar();

        var datos = new ClavesPorPantalla { Fecha = fecha };
        // TryAdd keeps the first screen when a name repeats; later duplicates are silently
        // dropped.
        foreach (Pantalla p in escritorio) datos._escritorio.TryAdd(p.Nombre, p);

        // All page names are added before any FORMUL alias, so a page's own name wins over an
        // alias of another page that matches it.
        foreach (var (p, _) in web) datos._web.TryAdd(p.Nombre, p);
        foreach (var (p, forms) in web)
            foreach (string f in forms) datos._web.TryAdd(f, p);

        return datos;
    }

    /// <summary>Fecha del Md: el declarador lo muestra «según lo medido el …».</summary>
    public string Fecha { get; private init; } = "";

    // FORMUL y Nombre conviven de las dos formas en el md real: en las menos,
    // idénticos; en FVALXBIEN el nombre interno es FVALBIEN mientras el UC se
    // llama "FVALXBIEN .NET" (lo que pide el menú), y GESTORERESTEMIS es
    // Nombre "Resolución certificación Papel" con FORMUL GESTORERESTEMIS,
    // mientras que CertificacionResolucionPatrimonial tiene FORMUL
    // CERTIFICACIONRESOLUCIONPATRIMONIAL, igual que su Nombre. Juntarlos a ojo
    // es lo que deja afuera la pantalla que el usuario nombra por su título de menú.
    // Sin mayúsculas: los usuarios teclean como quieren.
    private readonly Dictionary<string, Pantalla> _escritorio = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys here are both page names and their FORMUL aliases, all pointing to the same Pantalla
    /// instance.
    /// </summary>
    private readonly Dictionary<string, Pantalla> _web = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input returns null, and surrounding spaces are trimmed before the case-insensitive
    /// lookup.
    /// </summary>
    public Pantalla? Escritorio(string formul) =>
        string.IsNullOrWhiteSpace(formul) ? null : _escritorio.GetValueOrDefault(formul.Trim());

    public Pantalla? Web(string formul) =>
        string.IsNullOrWhiteSpace(formul) ? null : _web.GetValueOrDefault(formul.Trim());

    /// <summary>Las páginas web, con sus alias.</summary>
    public IReadOnlyList<(string Nombre, IReadOnlyList<string> Alias)> PaginasWeb() =>
        _web.GroupBy(kv => kv.Value.Nombre, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Nombre: g.Key, Alias: (IReadOnlyList<string>)g.Select(kv => kv.Key).ToList()))
            .ToList();

    /// <summary>La página cuyo NOMBRE es éste (el de la fila), no uno de sus
    /// alias. Las PantallasPermitidas vienen nombradas así, y sin este camino
    /// «aprobado» no encontraba la gobernante.</summary>
    public Pantalla? WebPorNombre(string nombre) =>
        _web.Values.FirstOrDefault(p => string.Equals(p.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

    /// <param name="Nombre">Tal como lo escribe quien pregunta ("CBE", "PuntosCotejoC"). El matching no mira mayúsculas.</param>
    /// <param name="Archivo">El .aspx: ancla cada Clave a LA pantalla y no a otra que comparta el nombre.</param>
    /// <param name="Hereda">Pantalla cuyo web.config también manda.</param>
    public sealed record Pantalla(string Nombre, string Archivo, string? Hereda, IReadOnlyList<Clave> Claves);

    /// <summary>Una AppSetting del web.config que gobierna la pantalla, y qué pasa si la apunta.</summary>
    public sealed record Clave(string Nombre, string Tipo, string Default, string Efecto);
}
