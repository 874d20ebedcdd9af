/*
 * Asks a diagnostics service why a voucher cannot obtain a CAE and returns the report as text for
 * the agent. ExecuteAsync reads the voucher code, the optional letter and point of sale, and the
 * ARCA-query flag from the JSON arguments. It sends them, together with the caller's data alias,
 * to DiagnosticarCaeAsync. It then turns the result into text with DiagnosticoTexto.Armar and
 * attaches the number of findings at the "falla" level. Descriptor is built once per instance and
 * holds the schema, the required capability and the 12000-character, 60-second limits.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Revisa por qué un comprobante no obtiene CAE. Las fallas frecuentes —talonario sin
/// letra fiscal o sin factura electrónica, un tipo de comprobante de ARCA mal definido,
/// un punto de venta que no figura, un certificado por vencer— viven como datos en la
/// base y el agente, sin esto, las confunde con otras o las deja en suposiciones.
/// </summary>
public sealed class DiagnosticarCaeTool : IAgentTool
{
    public const string ToolName = "diagnosticar_cae";

    private readonly IDiagnosticosComprobantesService _diagnosticos;

    public DiagnosticarCaeTool(IDiagnosticosComprobantesService diagnosticos)
    {
        _diagnosticos = diagnosticos;
    }

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Primera llamada cuando una factura no obtiene CAE, ARCA la rechaza, un punto de\r\n" +
            "venta no figura en ARCA o \"Ver Últimos\", o el certificado está por vencer. Revisa,\r\n" +
            "con los valores de esta base, todo lo que el sistema exige para pedir CAE:\r\n" +
            "numeración, talonario con factura electrónica, tipo de comprobante de ARCA,\r\n" +
            "configuración de la boca, certificado y vencimiento.\r\n" +
            "`consultar_arca: true` además le pregunta a ARCA el último número autorizado y lo\r\n" +
            "compara con el próximo local (tarda unos segundos: sólo si sospechás numeración).",
        Category = ToolCategory.Query,
        RequiredCapability = "agent.comprobantes",
        Grupo = GruposDeTools.Diagnostico,
        RequiereAlcanceEmpresa = true,
        Transversal = true,
        Limits = new ToolLimits(MaxResultChars: 12000, TimeoutSeconds: 60),
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["codigo"] = new JsonObject { ["type"] = "string", ["description"] = "Comprobante: FAC, NCR, NDB…" },
                ["letra"] = new JsonObject { ["type"] = "string", ["description"] = "Letra (A, B, C…), si se sabe." },
                ["boca"] = new JsonObject { ["type"] = "integer", ["description"] = "Punto de venta, si se sabe." },
                ["consultar_arca"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Consultar a ARCA el último número autorizado.",
                },
            },
            ["required"] = new System.Text.Json.Nodes.JsonArray("codigo"),
        },
    };

    /// <summary>
    /// When codigo is missing or blank, Texto gives an empty string, so the description ends right
    /// after "de".
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Revisando el CAE de " + Texto(arguments, "codigo");

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Texto returns empty for any arguments value that is not a JSON object. A non-object
        // therefore stops at the check below, and TryGetProperty, which needs an object, is never
        // reached with one.
        string codigo = Texto(arguments, "codigo");
        // A code made only of whitespace also ends up empty after Trim and is rejected here.
        if (codigo.Length == 0)
            return ToolResult.Error("Falta el código del comprobante (FAC, NCR…).");

        // Only a JSON number that fits in Int16 is accepted. A string such as "3", or a number
        // such as 40000, becomes null. Unlike the numbering tool, 0 is passed on as 0.
        short? boca = arguments.TryGetProperty("boca", out var b)
            && b.ValueKind == JsonValueKind.Number
            && b.TryGetInt16(out var bo)
            ? bo
            : null;
        // Only a literal JSON true turns on the ARCA query; the string "true", false or an absent
        // property all leave it off.
        bool consultarArca = arguments.TryGetProperty("consultar_arca", out var ar)
            && ar.ValueKind == JsonValueKind.True;

        // AliasDatos from the caller's principal picks the database the diagnosis runs against. A
        // missing letter arrives at the service as an empty string, not null.
        var diag = await _diagnosticos.DiagnosticarCaeAsync(
            context.Principal.AliasDatos, codigo, Texto(arguments, "letra"), boca, consultarArca, cancellationToken)
            .ConfigureAwait(false);

        // The count compares Nivel with "falla" exactly, so it is case-sensitive and any other
        // level is not counted.
        return ToolResult.Ok(
            DiagnosticoTexto.Armar(diag),
            new Dictionary<string, object?> { ["fallas"] = diag.Hallazgos.Count(h => h.Nivel == "falla") });
    }

    /// <summary>
    /// The value is trimmed and uppercased with the invariant culture, so " fac " becomes "FAC".
    /// Missing, non-string and null values all become empty.
    /// </summary>
    private static string Texto(JsonElement arguments, string nombre) =>
        arguments.ValueKind == JsonValueKind.Object
        && arguments.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? string.Empty).Trim().ToUpperInvariant()
            : string.Empty;
}
