/*
 * Agent tool that answers questions about the recorded meetings of a Planner task. ExecuteAsync
 * checks the task number and then takes one of three paths. With no recording id, it lists the
 * task's recordings from ICrmPlannerService. With an id, it asks ICrmPlannerGrabacionesService for
 * the analysis or, when ver asks for it, the transcript. Each path builds Markdown text plus a
 * small metadata dictionary. A missing analysis or transcript, and four known exception types,
 * come back as error results instead of exceptions.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;

using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Las reuniones grabadas de una tarea del Planner: la lista de grabaciones, el análisis de una
/// (resumen, decisiones, pendientes y propuestas) o su transcripción.
/// </summary>
public sealed class CrmReunionesTool(ICrmPlannerService planner, ICrmPlannerGrabacionesService grabaciones) : IAgentTool
{
    public const string ToolName = "crm_reuniones";

    /// <summary>Largo máximo de la transcripción que se le devuelve al agente.</summary>
    private const int MaxTranscripcion = 30_000;

    /// <summary>
    /// Only tarea is required. ExecuteAsync treats any ver other than transcripcion, including a
    /// missing one, as analisis. The tool also demands the agent.planner capability and a company
    /// scope.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description = """
            Las reuniones grabadas de una tarea del Planner. Sin `grabacion`, lista las grabaciones de
            la tarea con su estado de transcripción y de análisis. Con `grabacion` (el id de la lista),
            trae el análisis (resumen, decisiones, pendientes y propuestas) o, con `ver` =
            "transcripcion", lo que se dijo con el minuto de cada tramo.
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["tarea"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de la tarea del Planner." },
                ["grabacion"] = new JsonObject { ["type"] = "string", ["description"] = "Id de la grabación. Vacío = listar las de la tarea." },
                ["ver"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray("analisis", "transcripcion"),
                    ["description"] = "Qué traer de la grabación. Default analisis."
                }
            },
            ["required"] = new JsonArray("tarea")
        },
        Category = ToolCategory.Sabio,
        RequiredCapability = "agent.planner",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(36_000, 60)
    };

    /// <summary>
    /// A missing tarea shows as empty text, since GetInt yields a nullable value.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        $"Leyendo las reuniones de la tarea {ToolArguments.GetInt(arguments, "tarea")}";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var alias = context.Principal.Alias;
        // A missing tarea becomes 0 and, like a negative one, is refused before any service is
        // called. The caller's alias from the line above goes to every service call.
        int tarea = ToolArguments.GetInt(arguments, "tarea") ?? 0;
        if (tarea <= 0)
        {
            return ToolResult.Error("Falta el número de la tarea.");
        }

        // Trimmed, so an id made only of spaces counts as empty and leads to the listing.
        var id = ToolArguments.GetString(arguments, "grabacion")?.Trim();
        try
        {
            if (string.IsNullOrEmpty(id))
            {
                return Lista(tarea, (await planner.ObtenerAsync(alias, tarea, cancellationToken)).Grabaciones);
            }

            // The ver check trims and ignores case. A null answer from either service means the
            // item isn't ready yet, and it becomes an error that names the recording and the task.
            return string.Equals(ToolArguments.GetString(arguments, "ver")?.Trim(), "transcripcion", StringComparison.OrdinalIgnoreCase)
                ? await grabaciones.TranscripcionAsync(alias, tarea, id, cancellationToken) is { } t
                    ? Transcripcion(t)
                    : ToolResult.Error($"La grabación {id} de la tarea {tarea} no tiene transcripción todavía.")
                : await grabaciones.AnalisisAsync(alias, tarea, id, cancellationToken) is { } a
                    ? Analisis(a)
                    : ToolResult.Error($"La grabación {id} de la tarea {tarea} no tiene análisis todavía.");
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or UnauthorizedAccessException or FileNotFoundException)
        {
            // Only these four exception types become error text with the service's message.
            // Anything else, cancellation included, propagates.
            return ToolResult.Error(ex.Message);
        }
    }

    private static ToolResult Lista(int tarea, List<CrmPlannerGrabacionDTO> lista)
    {
        if (lista.Count == 0)
        {
            // An empty list still succeeds, with a count of 0, so the agent gets a sentence
            // instead of a bare heading.
            return ToolResult.Ok($"La tarea {tarea} no tiene reuniones grabadas.", new Dictionary<string, object> { ["grabaciones"] = 0 });
        }

        var sb = new StringBuilder($"## Reuniones grabadas de la tarea {tarea}\n");
        foreach (var g in lista)
        {
            // The date uses a fixed format with the invariant culture, so the text doesn't depend
            // on the server's culture. Duracion is divided by 60 and labelled min.
            sb.Append("- ").Append(g.Id).Append(" · ").Append(g.Nombre)
                .Append(" · ").Append(g.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture))
                .Append(" · ").Append(g.Duracion / 60).Append(" min · ").Append(g.Autor)
                .Append(" · transcripción: ").Append(Estado(g.Transcripcion, "transcripta", "transcribiendo"))
                .Append(" · análisis: ").Append(Estado(g.Analisis, "analizada", "analizando"));
            if (g.PropuestasPendientes > 0)
            {
                sb.Append(" · ").Append(g.PropuestasPendientes).Append(" propuesta(s) sin resolver");
            }
            sb.Append('\n');
        }

        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["grabaciones"] = lista.Count });
    }

    /// <summary>
    /// The same CrmGrabaciones constants classify both the transcript state and the analysis state;
    /// only the done and in-progress labels differ. A failed value reads falló, and any other value
    /// reads no.
    /// </summary>
    private static string Estado(int estado, string hecho, string enCurso) => estado switch
    {
        CrmGrabaciones.Transcripta => hecho,
        CrmGrabaciones.Transcribiendo => enCurso,
        CrmGrabaciones.TranscripcionFallida => "falló",
        _ => "no"
    };

    /// <summary>
    /// Resumen always comes first. The Decisiones, Pendientes and proposals blocks appear only when
    /// they have items.
    /// </summary>
    private static ToolResult Analisis(CrmGrabacionAnalisisDTO a)
    {
        var sb = new StringBuilder("## Análisis de la reunión\n").Append(a.Resumen).Append('\n');
        Lista(sb, "Decisiones", a.Decisiones);
        Lista(sb, "Pendientes", a.Pendientes);
        if (a.Propuestas.Count > 0)
        {
            sb.Append("\nPropuestas:\n");
            foreach (var p in a.Propuestas)
            {
                // A proposal with no Titulo shows TareaTitulo instead. Only an Estado equal to
                // CrmGrabacionPropuestaDTO.Pendiente gets the (sin resolver) mark.
                sb.Append("- ").Append(p.Tipo).Append(": ").Append(p.Titulo ?? p.TareaTitulo).Append(" — ").Append(p.Motivo)
                    .Append(p.Estado == CrmGrabacionPropuestaDTO.Pendiente ? " (sin resolver)" : string.Empty).Append('\n');
            }
        }

        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["propuestas"] = a.Propuestas.Count });
    }

    private static void Lista(StringBuilder sb, string titulo, List<string> items)
    {
        if (items.Count > 0)
        {
            sb.Append('\n').Append(titulo).Append(":\n").Append(string.Join('\n', items.Select(i => "- " + i))).Append('\n');
        }
    }

    /// <summary>
    /// One line per segment, as [minutes:seconds] text; for an integer Desde of 125 the stamp is
    /// [2:05].
    /// </summary>
    private static ToolResult Transcripcion(CrmGrabacionTranscripcionDTO t)
    {
        var sb = new StringBuilder("## Transcripción de la reunión\n");
        foreach (var s in t.Segmentos)
        {
            // The length is checked before each append, so the text can exceed MaxTranscripcion by
            // up to one segment plus the note. Only this cut path passes the extra true to
            // ToolResult.Ok, and tramos still counts every segment, not just the ones shown.
            if (sb.Length > MaxTranscripcion)
            {
                sb.Append("(sigue: la transcripción es más larga)\n");
                return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["tramos"] = t.Segmentos.Count }, true);
            }

            sb.Append('[').Append(s.Desde / 60).Append(':').Append((s.Desde % 60).ToString("00")).Append("] ").Append(s.Texto).Append('\n');
        }

        return ToolResult.Ok(sb.ToString(), new Dictionary<string, object> { ["tramos"] = t.Segmentos.Count });
    }
}
