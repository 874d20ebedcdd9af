/*
 * Stages one voucher type in the draft, either a new one built from a family template or edits to
 * an existing one, and never writes to the database. The constructor fixes the descriptor, whose
 * text and schema tell the model which fields apply to each action; only accion and codigo are
 * required. ExecuteAsync follows the same steps as the circuit tool: scope check, request built
 * from the arguments, ProponerTipoAsync on the service, then AjustesArgs.CerrarAsync to shape the
 * result. A code created here only gets its links through circuito_comprobantes afterwards.
 */
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

// Alta o edición de un tipo de comprobante. Un código nuevo no existe
// hasta que esta tool deja su propuesta en el borrador, y el circuito
// se le engancha aparte.
public sealed class TipoComprobanteTool : IAgentTool
{
    /// <summary>
    /// This is the name the model calls; the circuito_comprobantes description points to it by this
    /// text, so renaming it needs both changed.
    /// </summary>
    public const string ToolName = "tipo_comprobante";
    private readonly Interfaces.IComprobantesIAService _comprobantes;

    public TipoComprobanteTool(Interfaces.IComprobantesIAService comprobantes)
    {
        _comprobantes = comprobantes;
        // The enum limits accion to alta or editar in the schema. cambios is an open object whose
        // values must be strings, so libro_iva travels as "3", not as the number 3.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Deja en el borrador UN tipo de comprobante: el alta de uno nuevo, o la edición de
                uno que ya existe.

                accion=alta: parte de la plantilla de `familia` (COT, PED, REM, FAC, NCR, NDB) y
                le arma los talonarios. Sirve para un segundo comprobante de la misma familia (una
                factura de anticipo además de la factura común) sin tocar el circuito que ya
                está. `mueve_stock` es quién descarga el stock en ese circuito: 'remito' o
                'factura'. Con `cambios` ajustás la plantilla antes de crearlo.

                accion=editar: cambia campos de un tipo que YA existe (o de un alta que está en
                el borrador). Sólo los campos de `cambios`; lo demás queda como está. Si ya está
                así, la tool lo dice y no deja renglón. Si tiene movimientos, lo avisa: lo ya
                emitido no cambia.

                Campos de `cambios`: descripcion, afecta_saldo (si/no), signo_saldo (+/-),
                afecta_stock (si/no), signo_stock (+/-), compromete (si/no),
                descuenta_comprometido (si/no), libro_iva (1 ventas, 2 compras, 3 ninguno,
                4 todos), contracomprobante (código). La tabla y el tipo no se cambian acá.

                Antes: `radiografia_comprobante` del código. Después de un alta, los tramos con
                `circuito_comprobantes`. NO escribe en la base.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["accion"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray("alta", "editar"),
                        ["description"] = "alta = tipo nuevo desde plantilla; editar = uno que ya existe."
                    },
                    ["codigo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Código de 3 letras o números. En un alta, uno dictado con separadores (P-O-B) vale como POB."
                    },
                    ["familia"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Sólo alta: plantilla de partida (COT, PED, REM, FAC, NCR, NDB)."
                    },
                    ["mueve_stock"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Sólo alta: quién descarga el stock en el circuito, 'remito' o 'factura'."
                    },
                    ["boca"] = new JsonObject
                    {
                        ["type"] = "integer",
                        ["description"] = "Sólo alta: punto de venta de los talonarios. 0 = el que ya usa la empresa."
                    },
                    ["cambios"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["additionalProperties"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Campo → valor: {\"afecta_saldo\":\"no\",\"libro_iva\":\"3\"}."
                    }
                },
                ["required"] = new JsonArray("accion", "codigo")
            },
            Category = ToolCategory.AgentLocal,
            RequiredCapability = "agent.comprobantes.gestion",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(12_000, 60)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// Only an accion equal to editar, ignoring case, gets the edit label; any other value, or
    /// none, gets the alta label. With accion EDITAR and codigo POB the text is "Preparando cambios
    /// en POB".
    /// </summary>
    public string DescribeCall(System.Text.Json.JsonElement arguments) =>
        string.Equals(ToolArguments.GetString(arguments, "accion"), "editar", StringComparison.OrdinalIgnoreCase)
            ? $"Preparando cambios en {ToolArguments.GetString(arguments, "codigo")}"
            : $"Preparando el alta de {ToolArguments.GetString(arguments, "codigo")}";

    public async Task<ToolResult> ExecuteAsync(
        System.Text.Json.JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // Returns the scope check's result when it is not null, before any argument is read.
        if (ComprobanteToolJson.SiMiraOtraEmpresa(context) is { } mal) return mal;

        // Alta-only fields are read on every call regardless of accion, and the request carries
        // them all. A missing boca becomes 0, which the schema describes as the point of sale the
        // company already uses, and the value is then narrowed to short.
        var req = new QuataTia.DTOs.RalbeTia.ComprobanteTipoRequestDTO
        {
            Accion = ToolArguments.GetString(arguments, "accion"),
            Codigo = ToolArguments.GetString(arguments, "codigo"),
            Familia = ToolArguments.GetString(arguments, "familia"),
            MueveStock = ToolArguments.GetString(arguments, "mueve_stock"),
            Boca = (short)(ToolArguments.GetInt(arguments, "boca") ?? 0),
            Cambios = AjustesArgs.Mapa(arguments, "cambios")
        };
        // The request is keyed by the principal's data alias and the session from the context, in
        // the same way as the circuit tool.
        var r = await _comprobantes
            .ProponerTipoAsync(context.Principal.AliasDatos, req, ComprobanteToolJson.Sesion(context), cancellationToken)
            .ConfigureAwait(false);

        // The final ToolResult comes from CerrarAsync, not from the service answer itself.
        return await AjustesArgs.CerrarAsync(_comprobantes, context, r, cancellationToken).ConfigureAwait(false);
    }
}
