/*
 * Runs the "que_falta" agent tool. It normalizes the requested circuit and asks the diagnostics
 * service to check the chat's data company for that circuit. The findings come back as text, with
 * a count of "falla" findings attached as metadata. DescribeCall and ExecuteAsync share the same
 * normalization, so the status line always names the circuit that is actually checked.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Revisa qué le falta a la base de la empresa para operar un circuito (ventas,
/// compras, cobros, pagos, stock o todos) y lo devuelve como texto.
/// </summary>
public sealed class QueFaltaTool : IAgentTool
{
    public const string ToolName = "que_falta";

    private readonly IDiagnosticosComprobantesService _diagnosticos;

    public QueFaltaTool(IDiagnosticosComprobantesService diagnosticos)
    {
        _diagnosticos = diagnosticos;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Category = ToolCategory.Sales,
            RequiredCapability = "agent.comprobantes",
            RequiereAlcanceEmpresa = true,
            Transversal = true,
            Limits = new ToolLimits(MaxResultChars: 14_000, TimeoutSeconds: 60),
            Description =
                "Qué le falta a esta base para operar un circuito: `ventas`, `compras`, `cobros`,\r\n"
                + "`pagos`, `stock` o `todos`. Revisa lo que el sistema exige al grabar: comprobantes\r\n"
                + "del circuito, talonarios, asiento automático, letras, cajas, depósitos, factura\r\n"
                + "electrónica, retenciones en bocas distintas y diferencia de cambio.\r\n"
                + "Usala cuando preguntan \"¿por qué no puedo facturar / cobrar / pagar?\", \"¿qué le\r\n"
                + "falta a la base?\", o antes de dar por lista una base (una demo, un alta).\r\n"
                + "El detalle del CAE de un comprobante: `diagnosticar_cae`.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["circuito"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray("ventas", "compras", "cobros", "pagos", "stock", "todos"),
                        ["description"] = "Circuito a revisar. Por defecto, todos.",
                    },
                },
            },
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments)
    {
        var circuito = Circuito(arguments);
        return circuito == "todos" ? "Revisando qué le falta a la base" : $"Revisando qué falta para {circuito}";
    }

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Queries AliasDatos, the company whose data the chat works on, rather than Alias. EsRoot
        // is passed through unchanged.
        var resultado = await _diagnosticos.QueFaltaAsync(
            context.Principal.AliasDatos,
            Circuito(arguments),
            cancellationToken,
            context.Principal.EsRoot).ConfigureAwait(false);

        // The count compares Nivel against "falla" exactly and case-sensitively, so "Falla" would
        // not be counted.
        return ToolResult.Ok(DiagnosticoTexto.Armar(resultado), new Dictionary<string, object?>
        {
            // Cantidad de hallazgos de nivel «falla».
            ["fallas"] = resultado.Hallazgos.Count(h => h.Nivel == "falla"),
        }, truncated: false);
    }

    private static string Circuito(JsonElement arguments)
    {
        var c = arguments.ValueKind == JsonValueKind.Object
                && arguments.TryGetProperty("circuito", out var p)
                && p.ValueKind == JsonValueKind.String
            ? (p.GetString() ?? "").Trim().ToLowerInvariant()
            : "";

        return c is "ventas" or "compras" or "cobros" or "pagos" or "stock" ? c : "todos";
    }
}
