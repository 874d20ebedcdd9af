/*
 * Lists who holds a screen or permission through one read call to the accesos service. The schema
 * requires the only argument, pantalla, which is read with AccesosToolJson.Texto, so an absent or
 * non-string value is sent as an empty string. The caller's data alias and root flag go along, and
 * the service text is returned unchanged as a success.
 */
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// "¿Quién puede anular facturas?" — lista quién tiene una pantalla o permiso.
/// </summary>
public sealed class QuienTieneTool(IAccesosIAService accesos) : IAgentTool
{
    public const string ToolName = "quien_tiene";
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Lista quién tiene una pantalla o permiso: supervisores, permisos particulares, denegados a
            propósito, y cada grupo que lo tiene con sus miembros. Para "¿quién puede anular
            facturas?" o antes de dar de baja un permiso.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["pantalla"] = AccesosToolJson.Prop($"La pantalla o permiso: nombre del menú o código.")
            },
            ["required"] = new JsonArray("pantalla")
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usuarios",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(10000, 30)
    };

    public string DescribeCall(JsonElement arguments) =>
        $"Buscando quién tiene {AccesosToolJson.Texto(arguments, "pantalla")}";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Takes a single search value, and DescribeCall reads the same pantalla, so the progress
        // text and the query always name the same screen.
        string salida = await accesos.QuienTieneAsync(context.Principal.AliasDatos,
            AccesosToolJson.Texto(arguments, "pantalla"), context.Principal.EsRoot, cancellationToken);
        return ToolResult.Ok(salida);
    }
}
