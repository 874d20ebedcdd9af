/*
 * Turns the model's request to add or remove links between existing voucher codes into a draft
 * proposal, without writing to the database. The constructor builds the descriptor once, holding
 * the text and JSON schema the model sees. ExecuteAsync then checks the company scope and packs
 * the two string lists into a request. It asks the comprobantes service for the proposal and hands
 * that answer, with the same service and context, to AjustesArgs.CerrarAsync, which produces the
 * returned result.
 */
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

// Suma o saca tramos del circuito, en el borrador. Un código sin tramo
// entrante ni saliente no se encadena con ningún otro comprobante.
public sealed class CircuitoComprobantesTool : IAgentTool
{
    /// <summary>
    /// Used as the descriptor name; the tipo_comprobante description refers to this tool by the
    /// same text, so a rename must update both.
    /// </summary>
    public const string ToolName = "circuito_comprobantes";
    private readonly Interfaces.IComprobantesIAService _comprobantes;

    public CircuitoComprobantesTool(Interfaces.IComprobantesIAService comprobantes)
    {
        _comprobantes = comprobantes;
        // The schema has no required list, so a call may carry only agregar, only quitar, or
        // neither; each item is one ORI->DES string such as "OCC->FCP".
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Suma o saca tramos del circuito de la empresa, entre comprobantes que YA existen
                en la base o que ya están como alta en el borrador. Un tramo es ORI->DES: "lo
                pendiente de ORI se puede continuar en DES".

                Usala cuando el encargo nombra códigos propios de la empresa ("la OCC continúa en
                la FCP", "el remito se factura con la FAC") o cuando un mismo origen tiene dos
                destinos. Para un circuito típico entero desde cero, `proponer_flujo_comprobantes`.

                Antes: `inventario_comprobantes` (qué tramos hay) y `radiografia_comprobante` de
                cada código. Un tramo que ya está NO se duplica: la tool lo informa y el plan dice
                "ya estaba". Si un código no existe, la tool lo rechaza: primero el alta con
                `tipo_comprobante`.

                Un tramo encadena documentos, no valida nada: no controla cantidades, obras ni
                saldos. Eso lo hacen los comportamientos del comprobante destino, si existen.

                NO escribe en la base: deja el renglón del circuito en el borrador.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["agregar"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Tramos a sumar, forma ORI->DES: [\"OCC->FCP\", \"REM->FAC\"]."
                    },
                    ["quitar"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Tramos a sacar. Sólo si el usuario lo pidió."
                    }
                }
            },
            Category = ToolCategory.AgentLocal,
            RequiredCapability = "agent.comprobantes.gestion",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(10_000, 60)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Returns the same label whatever the arguments are.
    /// </summary>
    public string DescribeCall(System.Text.Json.JsonElement arguments) =>
        "Ajustando el circuito en el borrador";

    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A non-null result from the scope check is returned as is, so nothing is read or proposed
        // for another company.
        if (ComprobanteToolJson.SiMiraOtraEmpresa(context) is { } mal) return mal;

        var req = new QuataTia.DTOs.RalbeTia.ComprobanteTramosRequestDTO
        {
            Agregar = AjustesArgs.Lista(arguments, "agregar"),
            Quitar = AjustesArgs.Lista(arguments, "quitar")
        };
        // The request is keyed by the principal's data alias and by the session taken from the
        // context.
        var r = await _comprobantes
            .ProponerTramosAsync(context.Principal.AliasDatos, req, ComprobanteToolJson.Sesion(context), cancellationToken)
            .ConfigureAwait(false);

        // The service's answer is not returned directly; CerrarAsync turns it into the ToolResult,
        // using the same service and context.
        return await AjustesArgs.CerrarAsync(_comprobantes, context, r, cancellationToken).ConfigureAwait(false);
    }
}
