/*
 * Exposes to the agent a read-only tool that asks the playground service to inspect a demo and
 * returns its findings as text. ExecuteAsync follows the same order as the polishing tool: access
 * check, alias resolution, then RevisarAsync. The reply has a line of counts, then one line per
 * finding with its severity, topic, detail and an optional fix. Metadata gives the number of
 * findings and how many have severity "grave".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuataTia.DTOs.Playground;
using Microsoft.Extensions.Configuration;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;

namespace SabioAPI.RalbeTia.Tools;

public sealed class PlaygroundRevisarTool : IAgentTool
{
    private readonly IPlaygroundService playground;
    private readonly IConfiguration configuracion;

    public const string ToolName = "playground_revisar";

    public PlaygroundRevisarTool(IPlaygroundService playground, IConfiguration configuracion)
    {
        this.playground = playground;
        this.configuracion = configuracion;
        // Only the demo is required. The descriptor marks the tool as Read with the Sondeo flag
        // set, and allows 8000 result characters and 120 seconds.
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                """
                Mira una demo por dentro, sin cambiar nada, y devuelve lo que hay que corregir antes de mostrarla,
                lo más grave primero, con el arreglo de cada cosa: datos o claves del cliente de origen, nombres de
                relleno ("Cuenta demo N") o con "(n)", clientes, mails y domicilios repetidos, clientes sin CUIT,
                catálogo, artículos de la tienda sin precio, stock o foto, movimientos, vendedores contra lo que dijo
                el prospecto, si entran los logins de cliente y vendedor de las demos, y si el relevamiento coincide
                con lo que tiene la base. Usala siempre al terminar de armar o preparar una demo (después de
                playground_esperar) y otra vez después de corregir, para confirmar que quedó bien.
                """,
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["demo"] = new JsonObject { ["type"] = "string", ["description"] = "Alias o nombre de la demo." }
                },
                ["required"] = new JsonArray("demo")
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.playground",
            RequiereAlcanceEmpresa = true,
            Sondeo = true,
            Limits = new ToolLimits(MaxResultChars: 8000, TimeoutSeconds: 120)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public string DescribeCall(JsonElement arguments) =>
        "Revisando la demo " + ToolArguments.GetString(arguments, "demo");

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The access check and alias resolution return early, as in the polishing tool, so
        // RevisarAsync runs only for an allowed caller and a resolved alias.
        var noVisible = PlaygroundToolBase.SinAcceso(configuracion, context);
        if (noVisible is not null) return noVisible;
        var alias = PlaygroundToolBase.AliasDe(playground, arguments, "demo", out var errorAlias);
        if (errorAlias is not null) return errorAlias;

        var revision = await playground.RevisarAsync(alias, cancellationToken);
        if (!revision.Success)
            return ToolResult.Error(revision.Error?.Detail ?? "No se pudo revisar la demo.");

        var texto = new System.Text.StringBuilder();
        // Counts are joined in the order Conteos enumerates them. For example, {clientes: 12,
        // artículos: 40} gives "Tiene: 12 clientes, 40 artículos.", and an empty Conteos gives
        // "Tiene: .".
        texto.Append("Tiene: ").Append(string.Join(", ", revision.Conteos.Select(c => $"{c.Value} {c.Key}"))).Append(".\n");
        // With no findings the loop below adds nothing, so this message is the only line after the
        // counts.
        if (revision.Hallazgos.Count == 0)
            texto.Append("No encontré nada para corregir: está para mostrar.\n");
        foreach (var hallazgo in revision.Hallazgos)
        {
            texto.Append($"- [{hallazgo.Gravedad}] {hallazgo.Tema}: {hallazgo.Detalle}");
            // The fix is appended only when Arreglo is non-null. An empty string would still add
            // the arrow.
            if (hallazgo.Arreglo != null) texto.Append($" → arreglo: {hallazgo.Arreglo}");
            texto.Append('\n');
        }
        // "graves" counts only findings whose severity is exactly "grave", and the comparison is
        // case-sensitive. For example, 2 grave and 3 other findings give graves 2 and hallazgos 5.
        return ToolResult.Ok(texto.ToString(), new Dictionary<string, object>
        {
            ["graves"] = revision.Hallazgos.Count(h => h.Gravedad == "grave"),
            ["hallazgos"] = revision.Hallazgos.Count
        });
    }
}
