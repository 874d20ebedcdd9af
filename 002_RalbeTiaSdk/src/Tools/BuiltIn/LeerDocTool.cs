using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Docs;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// Lee un documento del corpus, opcionalmente acotado a un rango de líneas.
///
/// Complementa a <see cref="GrepDocsTool"/>: un resultado de grep acotado con contexto
/// alcanza para muchos temas, pero cuando el agente necesita leer una página entera de
/// Comprobantes.md o de u4Notas necesita traerla sin someterse a los
/// deniegues de ruta del runner anterior.
/// </summary>
public sealed class LeerDocTool : IAgentTool
{
    /// <summary>
    /// Name the assistant calls this tool by; grep_docs points to it by this text.
    /// </summary>
    public const string ToolName = "leer_doc";

    private const int DefaultLimit = 200;
    /// <summary>
    /// cantidad_lineas is clamped to 1..600, with a default of 200.
    /// </summary>
    private const int HardLimit = 600;

    private readonly IDocCorpus _corpus;

    public LeerDocTool(IDocCorpus corpus)
    {
        _corpus = corpus;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Lee un tramo de un documento del corpus, con las líneas numeradas.\r\n" +
                "\r\n" +
                "Usala cuando ya sabés qué documento aclara un concepto (qué es LIBIVA, qué es TIPO)\r\n" +
                "y necesitás el tramo. No cites este archivo como causa de que algo no liste:\r\n" +
                "eso sale de la base y del código.\r\n" +
                "\r\n" +
                "Leé de a tramos: pedí un offset y un límite razonables alrededor de lo que te interesa en\r\n" +
                "vez de traer todo el archivo. Si necesitás más, volvé a llamar con otro offset.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["ruta"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Ruta lógica del documento tal como la devuelve grep_docs o doc_map (por ejemplo PluginsIA/Comprobantes.md)."
                    },
                    ["desde_linea"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Primera línea a leer, base 1. Por defecto 1."
                    },
                    ["cantidad_lineas"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Cantidad de líneas a leer (1 a 600). Por defecto 200."
                    }
                },
                ["required"] = new JsonArray("ruta")
            },
            Category = ToolCategory.Lectura,
            RequiredCapability = "agent.doc.leer",
            Limits = new ToolLimits(
                MaxResultChars: 24000,
                TimeoutSeconds: 15)
        };
    }

    public ToolDescriptor Descriptor { get; }

    // El cliente pregunta en su idioma: «qué es el libro IVA», no «qué archivo tengo que abrir».
    // Este texto es cómo se entera de qué estoy mirando. El ID del recorte nunca lo dice; ni la
    // ruta, que llega con la noción de carpetas.
    public string DescribeCall(JsonElement arguments)
    {
        var ruta = ToolArguments.GetString(arguments, "ruta");
        return string.IsNullOrWhiteSpace(ruta) ? string.Empty : "Leyendo " + NombreVisible(ruta);
    }

    // «PluginsIA/20_Comprobantes_y_cobros.md» no dice nada al lector. «Comprobantes y cobros» sí.
    // Quita el camino, la extensión y el número de orden; lo que queda son palabras suyas.
    private static readonly Regex PrefijoDeOrden = new(@"^\d+[\s_\-]*", RegexOptions.Compiled);
    /// <summary>
    /// Inserts a space before a capital that follows a lowercase letter or digit, and before the
    /// last capital of an acronym run when a lowercase letter follows it. "FacturacionDeVentas"
    /// becomes "Facturacion De Ventas", and "IVAVentas" becomes "IVA Ventas".
    /// </summary>
    private static readonly Regex SeparadorCamel = new(@"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])",
        RegexOptions.Compiled);

    /// <summary>
    /// Turns a path into a readable label. "PluginsIA/20_Comprobantes_y_cobros.md" becomes
    /// «Comprobantes y cobros». Backslashes are converted first so the directory part is dropped on
    /// any OS.
    /// </summary>
    private static string NombreVisible(string ruta)
    {
        var archivo = Path.GetFileNameWithoutExtension(ruta.Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(archivo))
            return "la documentación";

        // Los documentos de `PluginsIA/` traen el orden en el nombre: «20_Comprobantes_y_cobros».
        var sinOrden = PrefijoDeOrden.Replace(archivo, string.Empty).Replace('_', ' ').Replace('-', ' ');
        // Y los de `Usecases/` van en CamelCase, sin guiones: «FacturacionDeVentas» son tres
        // palabras, no un acrónimo de trece letras.
        var separado = SeparadorCamel.Replace(sinOrden, " ");

        // A name made only of digits or separators leaves no words and falls back to the generic
        // label.
        var palabras = separado.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (palabras.Length == 0)
            return "la documentación";

        // Una sigla sola se muestra como la ficha de la empresa. Dentro de un nombre las siglas
        // quedan como están y el resto baja a minúsculas: «Usecases» no es gritado.
        if (palabras.Length == 1 && palabras[0].Length <= 6 && palabras[0].All(char.IsUpper))
            return "la ficha de la empresa";

        // The loop starts at 1, so the first word keeps its casing. Later words are lowercased
        // unless they are all capitals: "Libro IVA Ventas" becomes "Libro IVA ventas".
        for (var i = 1; i < palabras.Length; i++)
        {
            if (!palabras[i].All(char.IsUpper))
                palabras[i] = palabras[i].ToLowerInvariant();
        }

        return "«" + string.Join(' ', palabras) + "»";
    }

    public Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var ruta = ToolArguments.GetString(arguments, "ruta");
        if (string.IsNullOrWhiteSpace(ruta))
            return Task.FromResult(ToolResult.Error("Falta el parámetro 'ruta'."));

        // TryResolve is the only source of the full path that gets read. A path it does not
        // resolve is never opened, and the error lists the allowed roots.
        if (!_corpus.TryResolve(ruta, out var rutaCompleta))
        {
            var raices = string.Join(", ", _corpus.RootNames);
            return Task.FromResult(ToolResult.Error(
                $"No existe '{ruta}' en el corpus, o está fuera de las raíces permitidas. " +
                $"Raíces disponibles: {raices}. Usá doc_map o grep_docs para obtener rutas válidas."));
        }

        const int primeraLinea = 1;

        // desde_linea below 1 becomes 1. There is no upper clamp here; a value past the end is
        // caught after the file is read.
        var offset = Math.Max(primeraLinea, ToolArguments.GetInt(arguments, "desde_linea") ?? primeraLinea);
        var limite = Math.Clamp(ToolArguments.GetInt(arguments, "cantidad_lineas") ?? DefaultLimit, 1, HardLimit);

        var stopwatch = Stopwatch.StartNew();

        string[] lines;
        try
        {
            lines = File.ReadAllLines(rutaCompleta);
        }
        catch (IOException ex)
        {
            return Task.FromResult(ToolResult.Error($"No se pudo leer '{ruta}': " + ex.Message));
        }

        // An empty file fails here even with the default offset, because 1 > 0.
        if (offset > lines.Length)
            return Task.FromResult(ToolResult.Error(
                $"'{ruta}' tiene {lines.Length} líneas; pediste desde la {offset}."));

        // hasta is both the exclusive end index and the last 1-based line printed. For example,
        // offset 101 with limite 200 on a 250-line file gives hasta 250, so lines 101-250 are
        // shown.
        var hasta = Math.Min(lines.Length, offset - primeraLinea + limite);
        var sb = new StringBuilder();
        sb.Append(ruta).Append(" (líneas ").Append(offset).Append('-').Append(hasta)
            .Append(" de ").Append(lines.Length).Append(")\n\n");

        for (var i = offset - primeraLinea; i < hasta; i++)
            sb.Append(i + 1).Append(": ").Append(lines[i]).Append('\n');

        // The footer gives the exact next desde_linea, hasta + 1, so the caller can continue
        // without computing it.
        var hayMas = hasta < lines.Length;
        if (hayMas)
            sb.Append("\n[quedan ").Append(lines.Length - hasta).Append(" líneas: volvé a llamar con desde_linea=")
              .Append(hasta + 1).Append(']').Append('\n');

        stopwatch.Stop();

        return Task.FromResult(ToolResult.Ok(
            sb.ToString(),
            facts: new Dictionary<string, object?>
            {
                ["ruta"] = ruta,
                ["desdeLinea"] = offset,
                ["hastaLinea"] = hasta,
                ["totalLineas"] = lines.Length,
                ["durationMs"] = stopwatch.ElapsedMilliseconds,
                ["truncado"] = hayMas
            },
            truncated: hayMas));
    }
}
