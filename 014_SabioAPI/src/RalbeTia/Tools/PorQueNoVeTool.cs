/*
 * Answers why a person cannot see or use a screen or permission with a single read call to the
 * accesos service. The descriptor steers the model to prefer this tool for that question and names
 * the fixed quien values for store customers and sellers. ExecuteAsync passes quien and pantalla,
 * trimmed or empty, with the caller's data alias and root flag. It returns the service's verdict
 * text as a success.
 */
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// "¿Por qué no ve X?" en una llamada: usuario, bloqueo, permiso, menú y formulario
/// revisados juntos, con el veredicto armado.
/// </summary>
public sealed class PorQueNoVeTool(IAccesosIAService accesos) : IAgentTool
{
    public const string ToolName = "por_que_no_ve";
    /// <summary>
    /// Its first limit, 8000, is lower than the 10000 used by the sibling Accesos tools.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Contesta "¿por qué X no ve / no puede usar Y?" en una sola llamada: usuario habilitado,
            supervisor, bloqueo, permiso particular (y si está denegado a propósito), grupos, carpeta
            del menú, oculto, oculto en la web, formulario, y para una acción, la pantalla donde vive.
            Devuelve el veredicto con el motivo principal. Usala antes que cualquier otra cosa para esa
            pregunta. Para un cliente o vendedor de la tienda, quien = "cliente web" o "vendedor web".
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["quien"] = AccesosToolJson.Prop($"La persona: login, nombre, mail o número."),
                ["pantalla"] = AccesosToolJson.Prop($"La pantalla o permiso: nombre del menú o código.")
            },
            ["required"] = new JsonArray("quien", "pantalla")
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usuarios",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(8000, 30)
    };

    /// <summary>
    /// Both values are trimmed, so quien "ana " and pantalla "Facturas" give "Revisando por qué ana
    /// no ve Facturas".
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        $"Revisando por qué {AccesosToolJson.Texto(arguments, "quien")} no ve {AccesosToolJson.Texto(arguments, "pantalla")}";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        string salida = await accesos.PorQueNoVeAsync(context.Principal.AliasDatos,
            AccesosToolJson.Texto(arguments, "quien"), AccesosToolJson.Texto(arguments, "pantalla"),
            context.Principal.EsRoot, cancellationToken);
        return ToolResult.Ok(salida);
    }
}
