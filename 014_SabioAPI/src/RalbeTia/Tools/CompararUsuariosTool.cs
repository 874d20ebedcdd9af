/*
 * Lets the agent compare the effective permissions and groups of two people in one read call. The
 * schema declares both names required, yet ExecuteAsync still reads them through
 * AccesosToolJson.Texto, so a missing one reaches CompararUsuariosAsync as an empty string rather
 * than failing here. The service builds its answer with the caller's data alias and root flag, and
 * that text is returned unchanged as a successful result.
 */
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// "¿Qué tiene Juan que Ana no?" — compara los permisos efectivos y los grupos de
/// dos personas.
/// </summary>
public sealed class CompararUsuariosTool(IAccesosIAService accesos) : IAgentTool
{
    public const string ToolName = "comparar_usuarios";
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            """
            Compara los permisos efectivos de dos personas: qué tiene cada una que la otra no, y sus
            grupos. Usala para "¿por qué Juan puede y Ana no?" o antes de "dejalo igual que Juan":
            así el borrador sale de la diferencia real y no de adivinar pantallas.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["a"] = AccesosToolJson.Prop($"Primera persona: login, nombre, mail o número."),
                ["b"] = AccesosToolJson.Prop($"Segunda persona.")
            },
            ["required"] = new JsonArray("a", "b")
        },
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usuarios",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(10000, 30)
    };

    /// <summary>
    /// Reads the same two arguments as ExecuteAsync, so the status line names exactly who is being
    /// compared. With a missing argument the sentence has a gap, for example "Comparando los
    /// permisos de juan y ".
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        $"Comparando los permisos de {AccesosToolJson.Texto(arguments, "a")} y {AccesosToolJson.Texto(arguments, "b")}";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        string salida = await accesos.CompararUsuariosAsync(context.Principal.AliasDatos,
            AccesosToolJson.Texto(arguments, "a"), AccesosToolJson.Texto(arguments, "b"),
            context.Principal.EsRoot, cancellationToken);
        return ToolResult.Ok(salida);
    }
}
