/*
 * Exposes the recent security, user and menu change log to the agent as a read tool. The
 * descriptor tells the model when to call it and declares two optional arguments. ExecuteAsync
 * reads them with AccesosToolJson fallbacks and passes them, with the caller's data alias and root
 * flag, to the accesos service. The service's text comes back unchanged as a successful result.
 */
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// "¿Quién le dio permiso X y cuándo?", "¿qué se tocó esta semana?": los cambios
/// recientes de seguridad, usuarios y menú.
///
/// No exige usuario objetivo.
/// </summary>
public sealed class AuditoriaSeguridadTool(IAccesosIAService accesos) : IAgentTool
{
    public const string ToolName = "auditoria_seguridad";
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Cambios recientes de seguridad, usuarios y menú (altas, bajas, permisos, grupos, casos de
            uso), con fecha, quién lo hizo y el detalle. Para "¿quién le dio permiso a X?", "¿qué se
            tocó esta semana?" o "¿desde cuándo Ana no puede entrar?".
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["dias"] = new JsonObject { ["type"] = "integer", ["description"] = $"Cuántos días hacia atrás. Default 30, tope 365." },
                ["quien"] = AccesosToolJson.Prop($"Opcional: sólo lo que hizo o recibió esta persona.")
            }
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usuarios",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(10000, 30)
    };

    /// <summary>
    /// The text is fixed, unlike the other Accesos read tools, because both arguments are optional
    /// and may be absent.
    /// </summary>
    public string DescribeCall(JsonElement arguments) => "Revisando los cambios recientes de seguridad";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // With no dias, or a non-integer one, 30 is sent; an absent or non-string quien arrives as
        // an empty string.
        string salida = await accesos.AuditoriaAsync(context.Principal.AliasDatos,
            AccesosToolJson.Entero(arguments, "dias", 30), AccesosToolJson.Texto(arguments, "quien"),
            context.Principal.EsRoot, cancellationToken);
        return ToolResult.Ok(salida);
    }
}
