/*
 * Records progress on one numbered planner task in a single call: an optional comment, checklist
 * steps to mark done, and new steps to append. ExecuteAsync first validates the arguments and
 * reads the task once. It resolves every requested step text to exactly one checklist item, and
 * only then writes through the planner service: marks first, then new steps, then the comment. A
 * second read after the writes gives the done/total checklist figures for the reply. The three
 * caught service exception types become tool errors instead of propagating.
 */
using SabioAPI.Services.CRM;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.CRM;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// Tool <c>planner_avance</c>: deja el avance en una tarea mientras se trabaja —
/// un comentario y los pasos del checklist marcados o nuevos, todo en una pasada.
/// </summary>
/// <remarks>
/// El agente deja comentarios y marca pasos del checklist por su cuenta; mover de
/// etapa, cambiar responsable o cerrar sigue siendo vía crm_registrar_actividad.
/// </remarks>
public sealed class PlannerAvanceTool : IAgentTool
{
    public const string ToolName = "planner_avance";

    /// <summary>
    /// Upper bound on pasos_nuevos per call, so a request with 31 new steps is rejected before
    /// anything is read or written. Steps to mark are not capped by this constant.
    /// </summary>
    private const int TopePasos = 30;

    private readonly ICrmPlannerService _planner;

    public PlannerAvanceTool(ICrmPlannerService planner)
    {
        _planner = planner;
        // The schema requires only numero. Whether at least one of the other three fields arrived
        // is checked in ExecuteAsync, not by the schema.
        Descriptor = new()
        {
            Name = ToolName,
            Description = "Deja el avance en una tarea del Planner mientras se trabaja: un comentario (qué se hizo, el commit, qué falta),\r\n" +
                          "pasos del checklist marcados como hechos y pasos nuevos. Usala al terminar cada parte del trabajo, sin esperar al\r\n" +
                          "final. Para mover la tarea de etapa, cambiar responsable o vencimiento, o cerrarla, usá crm_registrar_actividad.\r\n" +
                          "- pasos_hechos: el texto (o una parte que lo identifique) de cada paso.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numero"] = new JsonObject { ["type"] = "integer", ["description"] = "Número de la tarea." },
                    ["comentario"] = new JsonObject { ["type"] = "string", ["description"] = "Comentario de avance, concreto." },
                    ["pasos_hechos"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Pasos a marcar como hechos."
                    },
                    ["pasos_nuevos"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject { ["type"] = "string" },
                        ["description"] = "Pasos nuevos del checklist."
                    }
                },
                ["required"] = new JsonArray("numero")
            },
            Category = ToolCategory.Integration,
            RequiredCapability = "agent.planner",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(4000, 60)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        var alias = context.Principal.AliasDatos;

        // A missing or non-integer numero becomes 0, so it gets the same missing-task-number error
        // as zero or negative values.
        int numero = ToolArguments.GetInt(arguments, "numero") ?? 0;
        if (numero <= 0)
            return ToolResult.Error("Falta el número de la tarea.");

        // Because of the trim, a whitespace-only comment counts as absent both in the
        // nothing-to-load check and when deciding whether to post.
        string? comentario = ToolArguments.GetString(arguments, "comentario")?.Trim();
        var hechos = Lista(arguments, "pasos_hechos");
        var nuevos = Lista(arguments, "pasos_nuevos");

        if (string.IsNullOrEmpty(comentario) && hechos.Count == 0 && nuevos.Count == 0)
            return ToolResult.Error("No vino nada para cargar: pasá comentario, pasos_hechos o pasos_nuevos.");

        if (nuevos.Count > TopePasos)
            return ToolResult.Error($"Son muchos pasos de una vez (máximo {TopePasos}).");

        try
        {
            // Snapshot taken before any write. Step matching uses this checklist, so steps added
            // in this same call cannot be marked done by it.
            var extra = await _planner.ObtenerAsync(alias, numero, cancellationToken);

            // Resolver los pasos por texto contra el checklist actual: si el texto no
            // identifica un único paso se avisa ANTES de grabar nada.
            var marcar = new List<CrmPlannerItemDTO>();
            foreach (var sugerido in hechos)
            {
                var buscado = McpPlanner.Normalizar(sugerido);
                // An exact match on the normalized text wins. The containment search is tried only
                // when no exact match exists, so a text matching one step exactly picks that step
                // even if another step also contains it.
                var candidatos = extra.Checklist.Where(p => McpPlanner.Normalizar(p.Texto) == buscado).ToList();
                if (candidatos.Count == 0)
                    candidatos = extra.Checklist.Where(p => McpPlanner.Normalizar(p.Texto).Contains(buscado)).ToList();
                // Zero or several matches abort the whole call and return every step text so the
                // caller can retry with a more precise one. Resolution finishes before any write,
                // so nothing is saved.
                if (candidatos.Count != 1)
                    return ToolResult.Error($"{(candidatos.Count == 0 ? "No encontré" : "Hay varios")} pasos «{sugerido}» en la tarea {numero}. " +
                        $"Pasos: {string.Join("; ", extra.Checklist.Select(p => p.Texto))}. No grabé nada.");
                marcar.Add(candidatos[0]);
            }

            // Steps already done are skipped, and a step named twice (say once in full and once by
            // a fragment) is marked only once, keyed by Id.
            foreach (var paso in marcar.Where(p => !p.Hecho).DistinctBy(p => p.Id))
                await _planner.MarcarPasoAsync(alias, numero, paso.Id, true, false, cancellationToken);

            foreach (var texto in nuevos)
                await _planner.AgregarPasoAsync(alias, numero, texto, cancellationToken);

            if (!string.IsNullOrEmpty(comentario))
                await _planner.ComentarAsync(alias, numero, comentario, cancellationToken);

            // Re-read after the writes so the figures show the task's state after this call, for
            // example "Checklist 3/5".
            var despues = await _planner.ObtenerAsync(alias, numero, cancellationToken);
            var resumen = new List<string>();
            if (!string.IsNullOrEmpty(comentario)) resumen.Add("comentario cargado");
            if (marcar.Count > 0) resumen.Add($"{marcar.Count} paso(s) hecho(s)");
            if (nuevos.Count > 0) resumen.Add($"{nuevos.Count} paso(s) nuevo(s)");
            return ToolResult.Ok(
                $"Tarea #{numero}: {string.Join(", ", resumen)}. Checklist {despues.Checklist.Count(p => p.Hecho)}/{despues.Checklist.Count}.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Only these three exception types become an error result carrying their message; any
            // other exception propagates to the caller.
            return ToolResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Reads an optional string-array argument. It returns an empty list when arguments is not an
    /// object or the property is missing or not an array. Non-string items are dropped, the rest
    /// are trimmed, and empty results are discarded, so ["  a ", 5, " "] yields ["a"].
    /// </summary>
    internal static List<string> Lista(JsonElement arguments, string nombre)
    {
        if (arguments.ValueKind != JsonValueKind.Object
            || !arguments.TryGetProperty(nombre, out var prop)
            || prop.ValueKind != JsonValueKind.Array)
            return [];

        return prop.EnumerateArray()
                   .Where(x => x.ValueKind == JsonValueKind.String)
                   .Select(x => x.GetString()!.Trim())
                   .Where(x => x.Length > 0)
                   .ToList();
    }
}
