/*
 * Compares the schema of a demo or template database with the current system version, and can
 * queue an update that brings it level. With accion "actualizar", the playground service queues
 * the update job, and the result goes through PlaygroundTrabajoTexto.Encolado and
 * PlaygroundDespertar.Registrar without waiting. Any other accion runs the comparison inline with
 * the caller's cancellation token and formats a summary with bulleted sample differences,
 * returning the change count as the "cambios" fact. Both paths first pass
 * PlaygroundToolBase.SinAcceso.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground;
using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.Tools;

public sealed class PlaygroundEstructuraTool : IAgentTool
{
    public const string ToolName = "playground_estructura";

    private readonly IPlaygroundService        _playground;
    private readonly IConfiguration            _configuracion;
    private readonly IHttpContextAccessor      _http;
    private readonly PlaygroundDespertar       _despertar;

    public PlaygroundEstructuraTool(
        IPlaygroundService playground,
        IConfiguration configuracion,
        IHttpContextAccessor http,
        PlaygroundDespertar despertar)
    {
        _playground    = playground;
        _configuracion = configuracion;
        _http          = http;
        _despertar     = despertar;

        // Both arguments are required and the schema limits accion to two values. ExecuteAsync
        // tests only for "actualizar", though, so any other value is handled as an analysis.
        Descriptor = new ToolDescriptor
        {
            Name          = ToolName,
            Description   = "Compara la estructura (tablas, columnas, vistas, procedimientos, triggers) de una demo o de una\r\nplantilla con la versión actual del sistema y, con `actualizar`, crea lo que falta y modifica lo\r\nque difiere (nunca borra). Úsala cuando una demo tira \"Column unknown\", \"Table unknown\" o\r\n\"Procedure unknown\", o cuando la plantilla viene de un cliente con una versión vieja.\r\n`cual`: alias de la demo o id del modelo (`service`, `cli_ejemplo`…). Sólo bases de demo: la de\r\nun cliente se actualiza desde la Consola.\r\n`analizar` tarda unos segundos y no cambia nada; `actualizar` corre en segundo plano.",
            ParametersSchema = new JsonObject
            {
                ["type"]       = "object",
                ["properties"] = new JsonObject
                {
                    ["accion"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray("analizar", "actualizar")
                    },
                    ["cual"] = new JsonObject
                    {
                        ["type"]        = "string",
                        ["description"] = "Alias de la demo o id del modelo."
                    }
                },
                ["required"] = new JsonArray("accion", "cual")
            },
            Category           = ToolCategory.Integration,
            RequiredCapability = "agent.playground",
            RequiereAlcanceEmpresa = true,
            Limits             = new ToolLimits(5000, 180)
        };
    }

    public ToolDescriptor Descriptor { get; }

    /// <summary>
    /// DescribeCall uses the same test on accion as ExecuteAsync, so the label shown always matches
    /// the branch that runs.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
        => ToolArguments.GetString(arguments, "accion") == "actualizar"
            ? $"Poniendo al día la estructura de {ToolArguments.GetString(arguments, "cual")}"
            : $"Comparando la estructura de {ToolArguments.GetString(arguments, "cual")}";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var fuera = PlaygroundToolBase.SinAcceso(_configuracion, context);
        if (fuera != null)
        {
            return fuera;
        }

        // A missing cual becomes an empty string, so neither service call receives null.
        var cual = ToolArguments.GetString(arguments, "cual") ?? "";

        // The comparison is exact and case-sensitive: "Actualizar" or a missing accion falls
        // through to the read-only analysis.
        if (ToolArguments.GetString(arguments, "accion") == "actualizar")
        {
            // cual goes to the service unchanged, without AliasDe, because it may be either a demo
            // alias or a model id.
            var encolado = _playground.ActualizarEstructura(cual, context.Principal.Usuario, PlaygroundTrabajoTexto.Numero(_http));
            return _despertar.Registrar(context, PlaygroundTrabajoTexto.Encolado(encolado));
        }

        // A null analysis signals failure; error may also be null, hence the fallback message.
        var (analisis, error) = await _playground.AnalizarEstructuraAsync(cual, cancellationToken);
        if (analisis == null)
        {
            return ToolResult.Error(error ?? "No se pudo comparar la estructura.");
        }

        // Resumen with aplicado: false writes the header for a comparison that has not been
        // applied. The sample lines follow as "- " bullets.
        var sb = new StringBuilder(PlaygroundEstructura.Resumen(analisis, aplicado: false)).Append('\n');
        foreach (var linea in analisis.Muestra)
        {
            sb.Append("- ").Append(linea).Append('\n');
        }

        // Muestra can hold fewer lines than Cambios counts. For example, with Cambios 12 and 5
        // sample lines, the text ends with "- … y 7 más."
        if (analisis.Cambios > analisis.Muestra.Count)
        {
            sb.Append($"- … y {analisis.Cambios - analisis.Muestra.Count} más.\n");
        }

        // The hint to rerun with `actualizar` appears only when there is something to apply; with
        // zero changes the result is just the summary.
        if (analisis.Cambios > 0)
        {
            sb.Append("Para aplicarlos: la misma tool con `actualizar`.\n");
        }

        // The change count is also returned as the "cambios" fact so callers can read it without
        // parsing the text.
        return ToolResult.Ok(sb.ToString(), new() { ["cambios"] = analisis.Cambios });
    }
}
