using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Docs;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Busca en las TRES familias de configuración a la vez: casos de uso (pantallas y
/// permisos), parámetros generales y comportamientos de comprobante. Usala cuando
/// pregunten "¿hay un parámetro para…?", "¿cómo se llamaba el que…?", "¿existe algo
/// que controle…?", o cuando necesites el código exacto de algo antes de tocarlo.
///
/// Buscá por concepto, en castellano y con varias palabras: "limite de credito",
/// "fecha de vencimiento", "numeros de serie". No hace falta acertar el código; si lo
/// sabés, ponelo y sale primero. Una búsqueda suele alcanzar: las palabras raras pesan
/// más que las comunes y cada familia tiene su lugar en el resultado.
///
/// El resultado viene agrupado por familia, y la familia dice dónde vive el valor: un
/// parámetro general es uno solo para toda la empresa; un comportamiento es propio de
/// cada tipo de comprobante. Cada resultado dice si esta empresa lo tiene cargado o si
/// existe sólo en el producto. Un "existe y no lo tenés" es una respuesta válida y suele
/// ser la buena. Vale también para las pantallas: una página del portal que esta base no
/// tiene en el menú sale con el FORMUL para darla de alta con `proponer_caso_uso`.
///
/// Si no aparece, probá con otra palabra del efecto ("bloquea", "obliga", "máximo") antes
/// de ir al código.
/// </summary>
public sealed class BuscarConfiguracionTool : IAgentTool
{
    public const string ToolName = "buscar_configuracion";

    private readonly IConfiguracionIAService _configuracion;
    private readonly IDocCorpus _corpus;

    /// <summary>Qué nombre le da el agente a lo que encontró.</summary>
    private static readonly Dictionary<string, string> Titulos = new()
    {
        ["caso de uso"] = "Casos de uso (pantallas y permisos)",
        ["parámetro general"] = "Parámetros generales (un valor para toda la empresa)",
        ["comportamiento"] = "Comportamientos de comprobante (propios de cada tipo de comprobante)",
    };

    public BuscarConfiguracionTool(IConfiguracionIAService configuracion, IDocCorpus corpus)
    {
        _configuracion = configuracion;
        _corpus = corpus;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Busca en las TRES familias de configuración a la vez: casos de uso (pantallas y
            permisos), parámetros generales y comportamientos de comprobante. Usala cuando
            pregunten "¿hay un parámetro para…?", "¿cómo se llamaba el que…?", "¿existe algo
            que controle…?", o cuando necesites el código exacto de algo antes de tocarlo.

            Buscá por concepto, en castellano y con varias palabras: "limite de credito",
            "fecha de vencimiento", "numeros de serie". No hace falta acertar el código; si lo
            sabés, ponelo y sale primero. Una búsqueda suele alcanzar: las palabras raras pesan
            más que las comunes y cada familia tiene su lugar en el resultado.

            El resultado viene agrupado por familia, y la familia dice dónde vive el valor: un
            parámetro general es uno solo para toda la empresa; un comportamiento es propio de
            cada tipo de comprobante. Cada resultado dice si esta empresa lo tiene cargado o si
            existe sólo en el producto. Un "existe y no lo tenés" es una respuesta válida y suele
            ser la buena. Vale también para las pantallas: una página del portal que esta base no
            tiene en el menú sale con el FORMUL para darla de alta con `proponer_caso_uso`.

            Si no aparece, probá con otra palabra del efecto ("bloquea", "obliga", "máximo") antes
            de ir al código.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["buscar"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Qué buscás, en castellano. Mínimo dos caracteres."
                },
                ["tope"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Cuántos resultados devolver. Por defecto 20."
                }
            },
            ["required"] = new JsonArray("buscar"),
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.configuracion",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(12_000, 60),
    };

    public string DescribeCall(JsonElement arguments)
    {
        return arguments.TryGetProperty("buscar", out var prop) && prop.ValueKind == JsonValueKind.String
            ? $"Buscando configuración: {prop.GetString()}"
            : "Buscando en la configuración";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // A missing or non-string buscar becomes an empty query rather than failing; the service
        // receives it and decides what to return.
        var consulta = arguments.TryGetProperty("buscar", out var b) && b.ValueKind == JsonValueKind.String
            ? b.GetString() ?? string.Empty
            : string.Empty;

        // Zero, negative or non-integer values fall back to 20; larger values are capped at 60, so
        // 100 becomes 60.
        var tope = arguments.TryGetProperty("tope", out var t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out var n) && n > 0
            ? Math.Min(n, 60)
            : 20;

        // May be null when the corpus gives no keys; the search is still run, without the list of
        // public pages.
        var publicos = ClavesPorPantalla.Cargar(_corpus)?.PaginasWeb();

        var resultado = await _configuracion.BuscarAsync(
            context.Principal.AliasDatos, consulta, tope, cancellationToken, publicos).ConfigureAwait(false);

        var texto = new StringBuilder();
        texto.Append("## Configuración que coincide con \"")
            .Append(resultado.Busqueda).Append("\"\n");

        if (resultado.Hallazgos.Count == 0)
        {
            texto.Append("\nNada en esta base ni en el catálogo del producto.\n");
        }
        else
        {
            // Groups keep the order in which each family first appears in the service results, so
            // the service's ranking decides which family is listed first.
            foreach (var familia in resultado.Hallazgos.Select(h => h.Familia).Distinct())
            {
                // Rescans the whole list once per family; the number of results is already capped
                // by tope.
                var de = resultado.Hallazgos.Where(h => h.Familia == familia).ToList();
                // Families with no entry in Titulos are shown under their own raw name instead of
                // being dropped.
                texto.Append("\n### ").Append(Titulos.GetValueOrDefault(familia, familia)).Append('\n');

                foreach (var h in de)
                {
                    // The dash and the detail are added only when Detalle has visible text, so an
                    // empty detail leaves no trailing dash.
                    texto.Append("- **").Append(h.Codigo).Append("**: ")
                        .Append(h.Descripcion)
                        .Append(string.IsNullOrWhiteSpace(h.Detalle) ? "" : " — " + h.Detalle)
                        .Append('\n');
                }
            }
        }

        // Recortados counts matches beyond tope; telling the agent about them pushes it to narrow
        // the query instead of assuming the list is complete.
        if (resultado.Recortados > 0)
        {
            texto.Append("\nHay ").Append(resultado.Recortados)
                .Append(" coincidencia(s) más: afiná la búsqueda.\n");
        }

        foreach (var aviso in resultado.Avisos)
        {
            texto.Append("\nOJO: ").Append(aviso).Append('\n');
        }

        // en_esta_base separates entries this company has loaded from those that exist only in the
        // product catalog.
        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object?>
        {
            ["hallazgos"] = resultado.Hallazgos.Count,
            ["en_esta_base"] = resultado.Hallazgos.Count(h => h.EnEstaBase),
            ["recortados"] = resultado.Recortados,
        });
    }
}
