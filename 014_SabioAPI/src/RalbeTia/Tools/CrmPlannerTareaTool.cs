/*
 * An agent tool that applies everyday edits to an existing Planner task, picked by its number: a
 * comment, new checklist steps, steps marked done, labels, priority and the message's attached
 * files. ExecuteAsync confirms the task exists through the commercial service, then loads its
 * Planner data and config. It parses the requested changes with the shared CrmPlannerToolComun
 * helpers and resolves each step to mark by text among the unfinished ones. The marking and
 * applying calls run only after every input validates and at least one change is requested. The
 * task is then re-read to report its totals.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;

using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.Multimodal;

using static SabioAPI.RalbeTia.Tools.CrmPlannerToolComun;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// El día a día de una tarea del Planner: comentar, sumar pasos (o marcarlos como hechos), etiquetas,
/// prioridad y adjuntar los archivos que mandó el usuario. Cambiar título, cliente, responsable,
/// vencimiento o etapa es <c>crm_registrar_actividad</c>.
/// </summary>
public sealed class CrmPlannerTareaTool : IAgentTool
{
    public const string ToolName = "crm_planner_tarea";

    /// <summary>
    /// Used only to confirm that the task number exists; all Planner reads and writes go through
    /// the planner field.
    /// </summary>
    private readonly ICrmComercialService comercial;
    private readonly ICrmPlannerService planner;

    public CrmPlannerTareaTool(ICrmComercialService comercial, ICrmPlannerService planner)
    {
        this.comercial = comercial; this.planner = planner;
    }

    /// <summary>
    /// Only numero is required, so any mix of the other properties is accepted here; the emptiness
    /// check happens later in ExecuteAsync.
    /// </summary>
    public ToolDescriptor Descriptor { get; } = new ToolDescriptor
    {
        Name = ToolName,
        Description =
            "El día a día de una tarea del Planner (las de crm_oportunidades): un comentario, pasos nuevos del\r\n" +
            "checklist, pasos marcados como hechos, etiquetas, prioridad y los archivos que el usuario mandó en este\r\n" +
            "mensaje (adjuntar_archivos: true). SÓLO si el usuario lo pide (\"comentá que…\", \"armale el checklist\",\r\n" +
            "\"marcá hecho el paso de…\", \"ponele Bloqueado\", \"agregale estos archivos\"). Para cambiar el título, la\r\n" +
            "descripción, el cliente, el tipo, la etapa, el responsable, el vencimiento, cerrarla o crearla usá\r\n" +
            "crm_registrar_actividad (también acepta etiquetas, pasos y archivos en la misma llamada).\r\n" +
            "Leé antes la tarea con crm_oportunidades (numero) para ver el checklist y las etiquetas que tiene.\r\n" +
            "- etiquetas: por nombre; reemplaza las que tenía (pasá también las que quedan).\r\n" +
            "- prioridad: urgente, importante, media o baja.\r\n" +
            "- pasos_hechos: el texto (o parte) de cada paso a marcar.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["numero"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de la tarea (oportunidad)." },
                ["comentario"] = new JsonObject { ["type"] = "string", ["description"] = "Comentario a sumar, con las palabras del usuario." },
                ["pasos"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Pasos nuevos del checklist, cortos y concretos." },
                ["pasos_hechos"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Pasos existentes a marcar como hechos (texto o parte del texto)." },
                ["etiquetas"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = "Etiquetas por nombre (reemplazan las actuales)." },
                ["prioridad"] = new JsonObject { ["type"] = "string", ["description"] = "urgente, importante, media o baja." },
                ["adjuntar_archivos"] = new JsonObject { ["type"] = "boolean", ["description"] = "true = adjuntar a la tarea los archivos de este mensaje." }
            },
            ["required"] = new JsonArray("numero")
        },
        Category = ToolCategory.Sabio,
        RequiredCapability = "agent.planner",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(4000, 90)
    };

    /// <summary>
    /// Renders the checklist as one line for error messages, wrapped by DatosNoConfiables.Envolver
    /// under the label "pasos de la tarea". For example, steps "Llamar" (done) and "Enviar" give
    /// "[x] Llamar | [ ] Enviar" before wrapping. An empty checklist yields "(no tiene)" unwrapped.
    /// </summary>
    private static string Pasos(QuataTia.DTOs.CRM.CrmPlannerExtraDTO extra) =>
        extra.Checklist.Count == 0 ? "(no tiene)"
            : DatosNoConfiables.Envolver("pasos de la tarea",
                string.Join(" | ", extra.Checklist.Select(p => (p.Hecho ? "[x] " : "[ ] ") + p.Texto)));

    public string DescribeCall(JsonElement arguments) =>
        $"Cargando en la tarea {ToolArguments.GetInt(arguments, "numero")} del Planner";

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var alias = context.Principal.Alias;
        // A missing or non-integer numero becomes 0, so the single check below rejects it together
        // with negatives.
        int numero = ToolArguments.GetInt(arguments, "numero") ?? 0;
        if (numero <= 0)
        {
            return ToolResult.Error("Falta el número de la tarea.");
        }

        try
        {
            // The task must exist in the commercial service before any Planner data is read.
            var actual = await comercial.ObtenerAsync(alias, numero, cancellationToken);
            if (actual is null)
            {
                return ToolResult.Error($"No existe la tarea {numero}.");
            }

            var extra = await planner.ObtenerAsync(alias, numero, cancellationToken);
            var config = planner.LeerConfig(alias);
            // Extras parses the comment, steps, labels and priority against the Planner config. A
            // non-null problema aborts before any write.
            var (extras, problema) = Extras(arguments, config);
            if (problema is not null)
            {
                return ToolResult.Error(problema);
            }

            // Marcar pasos: buscamos por texto entre los sin hacer; ambiguo o inexistente es error.
            var hechos = new List<QuataTia.DTOs.CRM.CrmPlannerItemDTO>();
            // Each search text must match exactly one unfinished step under Contiene. For example,
            // with unfinished steps "Llamar cliente" and "Llamar proveedor", a text that Contiene
            // finds in both is rejected as ambiguous. Steps already done are never candidates.
            foreach (var buscado in Lista(arguments, "pasos_hechos"))
            {
                var coinciden = extra.Checklist.Where(p => !p.Hecho && Contiene(p.Texto, buscado)).ToList();
                if (coinciden.Count == 0)
                {
                    return ToolResult.Error($"No hay un paso sin hacer que diga «{buscado}». Pasos: {Pasos(extra)}");
                }
                if (coinciden.Count > 1)
                {
                    return ToolResult.Error($"«{buscado}» coincide con varios pasos: {DatosNoConfiables.Envolver("pasos de la tarea", string.Join(" | ", coinciden.Select(p => p.Texto)))}. Precisá cuál.");
                }
                hechos.Add(coinciden[0]);
            }

            var archivos = Archivos(arguments, context, false);
            // The change descriptions serve twice: to detect an empty request and to build the
            // final confirmation text.
            var cambios = extras.Descripcion(config).ToList();
            if (hechos.Count > 0)
            {
                cambios.Add("marcar hecho: " + string.Join("; ", hechos.Select(p => Corto(p.Texto))));
            }
            if (archivos.Count > 0)
            {
                cambios.Add("adjuntar " + string.Join(", ", archivos.Select(a => a.FileName)));
            }
            // Reached when no comment, steps, labels, priority, steps to mark or files were given.
            // Nothing has been written at this point.
            if (cambios.Count == 0)
            {
                return ToolResult.Error("No hay nada para cargar: pasá comentario, pasos, pasos_hechos, etiquetas, prioridad o adjuntar_archivos.");
            }

            foreach (var paso in hechos)
            {
                // Each call returns the task's updated Planner data, so extra tracks the latest
                // state after every step is marked.
                extra = await planner.MarcarPasoAsync(alias, numero, paso.Id, true, false, cancellationToken);
            }
            var notas = await AplicarAsync(planner, alias, numero, extras, archivos, cancellationToken);
            // Re-read after AplicarAsync so that the counts below include the comments, steps and
            // files it added.
            extra = await planner.ObtenerAsync(alias, numero, cancellationToken);

            // For example, a checklist of 3 steps with 2 done reports "Checklist 2/3".
            int hechas = extra.Checklist.Count(x => x.Hecho);
            return ToolResult.Ok(
                $"Listo en la tarea #{numero}: {string.Join("; ", cambios)}. " +
                $"Checklist {hechas}/{extra.Checklist.Count}, {extra.Comentarios.Count} comentario(s), "
                + $"{extra.Adjuntos.Count} archivo(s).{notas} El equipo lo ve en el Planner al instante.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Only these three exception types become an error result carrying their message; any
            // other exception propagates to the caller.
            return ToolResult.Error(ex.Message);
        }
    }
}
