using System.Text.Json.Nodes;
using RalbeTia.Sdk.Docs;

namespace RalbeTia.Sdk.Tools.BuiltIn;

/// <summary>
/// Mapa de la documentación: una línea por documento, con su tema y cuándo conviene leerlo.
///
/// El modelo no tiene cómo descubrir por sí solo qué documentos hay y sobre qué tratan. Los devuelve un Grep ciego o hay que abrirlos de a uno.
///
/// Si no hay mapa disponible, devuelve la lista cruda de rutas del corpus.
/// </summary>
public sealed class DocMapTool : IAgentTool
{
    public const string ToolName = "doc_map";

    private readonly IDocMapProvider _docMap;
    private readonly IDocCorpus _corpus;

    public DocMapTool(IDocMapProvider docMap, IDocCorpus corpus)
    {
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Devuelve el índice de la documentación del ERP: una línea por documento, con su tema y
                cuándo conviene leerlo.

                Usala cuando no sabés por dónde empezar, o cuando grep_docs no encuentra nada y querés
                ver qué documentos existen antes de reformular la búsqueda. Si el mapa no está disponible,
                devuelve la lista cruda de rutas del corpus, que igual sirve para orientarte.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject(),
            },
            Category = ToolCategory.Lectura,
            RequiredCapability = "agent.doc.leer",
            Limits = new ToolLimits(20000, 10),
        };

        _docMap = docMap;
        _corpus = corpus;
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// The tool takes no arguments, so there is no reason to record in the audit trace.
    /// </summary>
    public string DescribeCall(System.Text.Json.JsonElement arguments) => string.Empty;

    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var mapa = await _docMap.GetLevel1Async(cancellationToken).ConfigureAwait(false);

        // A map made only of whitespace counts as missing and falls through to the raw path list.
        if (!string.IsNullOrWhiteSpace(mapa))
        {
            return ToolResult.Ok(mapa, new Dictionary<string, object?>
            {
                ["origen"] = "doc-map",
                ["chars"] = mapa.Length,
            });
        }

        // Ordinal sorting keeps the listing stable regardless of culture, so repeated calls return
        // the same order.
        var rutas = _corpus.EnumerateFiles()
            .Select(f => f.LogicalPath)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        // Only an error when both sources are empty; an empty corpus with a map present never
        // reaches here.
        if (rutas.Count == 0)
        {
            return ToolResult.Error("No hay mapa de documentación ni corpus disponible en este servidor.");
        }

        return ToolResult.Ok(
            "No hay mapa nivel 1 generado en este servidor. Rutas del corpus:\n" + string.Join('\n', rutas),
            new Dictionary<string, object?> { ["origen"] = "listado-crudo", ["archivos"] = rutas.Count });
    }
}
