/*
 * Searches every file of a document corpus line by line for a literal or regex pattern and returns
 * each hit with numbered context lines. The constructor builds the descriptor and JSON parameter
 * schema once. DescribeCall produces a status line only for plain-word patterns. ExecuteAsync
 * first validates the arguments and clamps them. It then compiles one case-insensitive regex with
 * a two-second match timeout and walks the files with `.md` files first. Each hit is appended to a
 * single StringBuilder until the match cap is reached, and the result is returned as text plus a
 * facts dictionary of counts and timing.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Docs;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// Busca un término en la documentación del corpus y devuelve ruta + número de línea + contexto.
///
/// Es el reemplazo directo del Grep del runner anterior: mismos argumentos conceptuales
/// (patrón, regex, contexto, tope) pero sin tocar disco fuera del corpus declarado.
/// </summary>
public sealed class GrepDocsTool : IAgentTool
{
    public const string ToolName = "grep_docs";

    /// <summary>Tope duro de líneas de contexto por coincidencia, para que un `contexto` grande no infle la respuesta.</summary>
    private const int MaxContextLines = 10;
    /// <summary>
    /// Upper bound for max_coincidencias; a request for 500 is clamped down to 200.
    /// </summary>
    private const int HardMatchCap = 200;

    /// <summary>
    /// Supplies the file list, the empty check and each file's logical and full paths; the tool
    /// reads nothing outside what this enumerates.
    /// </summary>
    private readonly IDocCorpus _corpus;

    public GrepDocsTool(IDocCorpus corpus)
    {
        _corpus = corpus;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Busca un patrón en el vocabulario del ERP (qué es un libro IVA, un TIPO, una clave\r\n" +
                "COMPOR) y devuelve ruta, línea y contexto.\r\n" +
                "\r\n" +
                "No es la puerta de una investigación: no te dice por qué en esta empresa pasa X.\r\n" +
                "La causa está en sql_readonly (el valor) y en el código (qué mira el form o el SP).\r\n" +
                "Usala para no inventar un concepto, no para cerrar un diagnóstico.\r\n" +
                "\r\n" +
                "Los nombres propios rinden más que palabras generales (\"percepc\", \"informe\").\r\n" +
                "La jerga del cliente (\"provisorio\") no está acá: SELECT a COMPROBANTES o USECASE.\r\n" +
                "Para leer un documento que ya identificaste está leer_doc.\r\n" +
                "\r\n" +
                "El corpus incluye raíces que no son documentación redactada: el modelo de datos del ERP,\r\n" +
                "con todas las tablas y columnas reales. Como la doc siempre se muestra primero, para\r\n" +
                "buscar ahí conviene pasar ruta_contiene con el nombre de esa raíz (mirá doc_map).",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["patron"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Texto o expresión regular a buscar."
                    },
                    ["regex"] = new JsonObject
                    {
                        ["type"] = "boolean",
                        ["description"] = "Si es true, 'patron' se interpreta como expresión regular. Por defecto false (búsqueda literal)."
                    },
                    ["lineas_contexto"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Líneas de contexto antes y después de cada coincidencia (0 a 10). Por defecto 2."
                    },
                    ["ruta_contiene"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Filtro opcional: solo archivos cuya ruta lógica contenga este texto."
                    },
                    ["max_coincidencias"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Tope de coincidencias devueltas (1 a 200). Por defecto 40."
                    }
                },
                ["required"] = new JsonArray("patron")
            },
            Category = ToolCategory.Lectura,
            RequiredCapability = "agent.doc.leer",
            Limits = new ToolLimits(
                MaxResultChars: 12000,
                TimeoutSeconds: 20)
        };
    }

    public ToolDescriptor Descriptor { get; }

    // Un patrón en prosa — nombre de concepto o de tabla — y nada más. `mdGp\locators` o
    // `REG_|COMP_` también son nombres, pero no son algo que el interesado pensó: son la
    // consecuencia de cómo busca la herramienta. Descartarlos deja «buscando X» cuando X
    // es un término que el ERP no conoce, que es exactamente lo que el lector quería oír.
    public string DescribeCall(JsonElement arguments)
    {
        var patron = ToolArguments.GetString(arguments, "patron");
        // A blank or non-human pattern yields an empty string rather than a generic message.
        return string.IsNullOrWhiteSpace(patron) || !EsPatronHumano(patron)
            ? string.Empty
            : "Buscando «" + patron + "» en la documentación";
    }

    /// <summary>
    /// A pattern passes only if it is at most 40 characters, contains none of the listed regex or
    /// path symbols, and consists solely of letters, whitespace, '-', '¡' or '¿'. "libro IVA"
    /// passes; "IVA21" fails on the digits and "REG_|COMP_" fails on '_' and '|'.
    /// </summary>
    private static bool EsPatronHumano(string patron)
    {
        if (patron.Length > 40)
            return false;
        if (patron.IndexOfAny(['|', '_', '/', '\\', '(', ')', '[', ']', '{', '}', '*', '+', '?']) >= 0)
            return false;
        return patron.All(c => char.IsLetter(c) || char.IsWhiteSpace(c) || c is '-' or '¡' or '¿');
    }

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var patronCrudo = ToolArguments.GetString(arguments, "patron");
        if (string.IsNullOrWhiteSpace(patronCrudo))
            return Task.FromResult(ToolResult.Error("Falta el parámetro 'patron'."));

        // Checked after the pattern, so a missing pattern is reported even when no corpus is
        // loaded.
        if (_corpus.IsEmpty)
            return Task.FromResult(ToolResult.Error("El corpus documental no está disponible en este servidor. No hay documentación para buscar."));

        var esRegex = ToolArguments.GetBool(arguments, "regex") ?? false;
        // Missing values fall back to 2 context lines; out-of-range values are clamped, so -3
        // becomes 0 and 50 becomes 10.
        var contexto = Math.Clamp(ToolArguments.GetInt(arguments, "lineas_contexto") ?? 2, 0, MaxContextLines);
        // Missing values fall back to 40; 0 becomes 1 and anything above HardMatchCap becomes 200.
        var topeMatches = Math.Clamp(ToolArguments.GetInt(arguments, "max_coincidencias") ?? 40, 1, HardMatchCap);
        var filtroRuta = ToolArguments.GetString(arguments, "ruta_contiene");

        Regex regex;
        try
        {
            // In literal mode Regex.Escape turns symbols like '.' or '(' into plain characters, so
            // both modes share the same matching loop below.
            var patronFinal = esRegex ? patronCrudo : Regex.Escape(patronCrudo);
            // The two-second timeout applies to each IsMatch call, not to the whole search; a
            // construction error from an invalid pattern is caught as ArgumentException below.
            regex = new Regex(patronFinal, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(2));
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(ToolResult.Error(
                "La expresión regular no es válida: " + ex.Message + ". Probá con regex=false para búsqueda literal."));
        }

        var stopwatch = Stopwatch.StartNew();
        var sb = new StringBuilder();
        var totalMatches = 0;
        var archivosConMatch = 0;
        var truncado = false;

        // Files ending in `.md` (case-insensitive) sort first, then all files by ordinal logical
        // path. Because the cap stops the walk early, documentation hits crowd out other roots
        // unless ruta_contiene narrows the search.
        var ordenados = _corpus.EnumerateFiles()
            .OrderBy(f => f.LogicalPath.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f.LogicalPath, StringComparer.Ordinal);

        foreach (var file in ordenados)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The path filter is a case-insensitive substring test on the logical path; a blank
            // filter disables it.
            if (!string.IsNullOrWhiteSpace(filtroRuta)
                && !file.LogicalPath.Contains(filtroRuta, StringComparison.OrdinalIgnoreCase))
                continue;

            string[] lines;
            try
            {
                lines = File.ReadAllLines(file.FullPath);
            }
            catch (IOException)
            {
                // A file that throws IOException while being read is skipped and does not count
                // toward archivosConMatch.
                continue;
            }

            var matchesEnArchivo = false;

            // The loop also stops mid-file once totalMatches reaches the cap, so a single file can
            // consume the whole budget.
            for (var i = 0; i < lines.Length && totalMatches < topeMatches; i++)
            {
                bool esMatch;
                try
                {
                    esMatch = regex.IsMatch(lines[i]);
                }
                catch (RegexMatchTimeoutException)
                {
                    // One timed-out line aborts the entire search, and every match gathered so far
                    // is discarded.
                    return Task.FromResult(ToolResult.Error(
                        "La expresión regular tardó demasiado. Simplificala o usá búsqueda literal."));
                }

                if (!esMatch)
                    continue;

                // The file header is written only on the first hit, so files without matches leave
                // no trace in the output.
                if (!matchesEnArchivo)
                {
                    sb.Append("\n=== ").Append(file.LogicalPath).Append(" ===\n");
                    matchesEnArchivo = true;
                    archivosConMatch++;
                }

                var desde = Math.Max(0, i - contexto);
                var hasta = Math.Min(lines.Length - 1, i + contexto);

                // Each hit prints its own window, so lines shared by nearby hits appear once per
                // hit.
                for (var j = desde; j <= hasta; j++)
                {
                    sb.Append(j == i ? '>' : ' ');
                    // Line numbers are shown 1-based, matching what leer_doc expects for
                    // desde_linea.
                    sb.Append(j + 1).Append(": ").Append(lines[j]).Append('\n');
                }
                sb.Append("--\n");

                totalMatches++;
            }

            // Reaching the cap marks the result as truncated and stops the walk over further
            // files.
            if (totalMatches >= topeMatches)
            {
                truncado = true;
                break;
            }
        }

        stopwatch.Stop();

        // These facts go back with both the no-match and the match result; patron is the raw
        // input, not the escaped form.
        var data = new Dictionary<string, object?>
        {
            ["patron"] = patronCrudo,
            ["regex"] = esRegex,
            ["coincidencias"] = totalMatches,
            ["archivos"] = archivosConMatch,
            ["durationMs"] = stopwatch.ElapsedMilliseconds,
            ["truncado"] = truncado
        };

        if (totalMatches == 0)
        {
            // The no-match path is returned as Ok, not Error, and repeats the path filter so the
            // caller can tell whether the filter caused the empty result.
            return Task.FromResult(ToolResult.Ok(
                $"Sin coincidencias para '{patronCrudo}' en el corpus documental" +
                (string.IsNullOrWhiteSpace(filtroRuta) ? "." : $" (filtrando rutas que contengan '{filtroRuta}').") +
                "\nProbá con otro término, o con doc_map para ver qué documentos existen.",
                facts: data));
        }

        // The summary line comes before the accumulated blocks, and truncated mirrors truncado so
        // the caller's result handling sees the cap as well.
        return Task.FromResult(ToolResult.Ok(
            $"{totalMatches} coincidencia(s) en {archivosConMatch} archivo(s)." +
            (truncado ? $" Se alcanzó el tope de {topeMatches}: hay más coincidencias sin mostrar.\n" : "\n") +
            sb,
            truncated: truncado,
            facts: data));
    }
}
