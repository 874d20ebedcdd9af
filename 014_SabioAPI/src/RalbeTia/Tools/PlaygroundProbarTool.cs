/*
 * Probes a demo live, logging in as each profile, and turns the probe's outcome into a plain-text
 * report for the agent. ExecuteAsync first checks the Playground access gate, then resolves the
 * requested demo to its canonical alias. Both helpers come from PlaygroundToolBase. It passes that
 * alias and the optional article code to PlaygroundProbador, which does the actual logins. Each
 * profile's screens and steps are then written line by line, and failures are summed over all
 * profiles. The failure total drives both the closing line and the returned metadata.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;

namespace SabioAPI.RalbeTia.Tools;

public sealed class PlaygroundProbarTool(
    IPlaygroundService playground,
    PlaygroundProbador probador,
    IConfiguration configuracion) : IAgentTool
{
    public const string ToolName = "playground_probar";
    /// <summary>
    /// Screen names are listed only when a profile sees between 1 and 20 of them; above that, only
    /// the count is written, to keep the line short.
    /// </summary>
    const int MaxPantallas = 20;

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Prueba la demo como la usa cada perfil, de verdad y no mirando la base: entra como sysamos, como el cliente y como\r\n" +
            "el vendedor de las demos (el mismo login del portal), dice qué pantallas ve cada uno en su menú y, el cliente y el\r\n" +
            "vendedor, agregan un artículo al carrito, miran con qué precio lo muestra y lo dejan como estaba. Si alguno no\r\n" +
            "entra, dice por qué. Usala después de `playground_revisar` y de cada corrección de la tienda, los usuarios, los\r\n" +
            "permisos o los precios: una demo está lista cuando la revisión no marca nada grave y esta prueba anda. En una copia\r\n" +
            "de trabajo sólo entra como sysamos (los logins de cliente y vendedor se armarían en la base que se entrega).",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["demo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo." },
                ["articulo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Código del artículo para el carrito (el que va a mostrar). Sin él, el primero de la tienda con precio."
                }
            },
            ["required"] = new JsonArray("demo")
        },
        Category = ToolCategory.Api,
        RequiredCapability = "agent.playground",
        RequiereAlcanceEmpresa = true,
        Sondeo = true,
        Limits = new ToolLimits(8000, 120)
    };

    public string DescribeCall(JsonElement arguments) =>
        "Probando la demo " + ToolArguments.GetString(arguments, "demo") + " como cada perfil";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The access check runs before the demo is resolved, so a caller without access gets the
        // gate's message and not a demo lookup error.
        var sinAcceso = PlaygroundToolBase.SinAcceso(configuracion, context);
        if (sinAcceso is not null) return sinAcceso;
        // AliasDe sets demoError whenever the demo can't be resolved; only when it is null is the
        // returned alias canonical.
        var alias = PlaygroundToolBase.AliasDe(playground, arguments, "demo", out var demoError);
        if (demoError is not null) return demoError;

        var res = await probador.ProbarAsync(
            alias, ToolArguments.GetString(arguments, "articulo"), cancellationToken);
        // A non-null Motivo means the probe produced no per-profile result, so only that reason is
        // returned and no report is built.
        if (res.Motivo is not null) return ToolResult.Error(res.Motivo);

        var sb = new StringBuilder($"Probé «{res.Alias}» entrando como cada perfil:\n");
        foreach (var p in res.Perfiles)
        {
            sb.Append($"- {p.Nombre}: ");
            // For a profile that can't log in, the texts of its steps are joined on one line as
            // the reason, and its screens and step list are skipped.
            if (!p.Entra) { sb.Append("NO ENTRA. ").AppendLine(string.Join(" ", p.Pasos.Select(x => x.Texto))); continue; }
            sb.Append($"entra y ve {p.Pantallas.Count} pantallas");
            // For example, 25 screens give "entra y ve 25 pantallas." with no list, and 0 screens
            // give no empty parentheses.
            if (p.Pantallas.Count > 0 && p.Pantallas.Count <= MaxPantallas)
                sb.Append(" (").Append(string.Join(", ", p.Pantallas)).Append(')');
            sb.AppendLine(".");
            foreach (var pas in p.Pasos) sb.AppendLine($"  {(pas.Ok ? "OK" : "FALLA")}: {pas.Texto}");
        }
        if (res.Copia)
            sb.AppendLine("Es una copia de trabajo: no entré como cliente ni vendedor (armaría sus logins en la base que se entrega).");
        // With 1 failure the closing line says "1 cosa"; with any other non-zero count it uses the
        // plural "cosas".
        var fallas = res.Perfiles.Sum(p => p.Fallas);
        sb.AppendLine(fallas == 0
            ? "Todo anduvo como lo vería cada uno en el portal."
            : $"{fallas} cosa{(fallas == 1 ? "" : "s")} para corregir (salvo que sea a pedido, como la tienda sin vendedores). Corregí y probá de nuevo.");
        // Trim drops the trailing newline left by the last AppendLine.
        return ToolResult.Ok(sb.ToString().Trim(), new() { ["demo"] = res.Alias, ["perfiles"] = res.Perfiles.Count, ["fallas"] = fallas });
    }
}
