/*
 * An agent tool that moves a batch of Planner tasks, given by number, into one target stage in a
 * single call. ExecuteAsync cleans and caps the numbers, then loads the catalogs and every task
 * through the CRM service. It resolves the requested stage among those valid for the tasks' types,
 * and refuses the whole batch if any task's type lacks it. Tasks already in that stage are
 * skipped. The rest need a human confirmation before they are moved one at a time, and a failure
 * on one task is recorded without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// Planner: mueve VARIAS tareas a una etapa de una vez (reorganizar un tablero con un
/// reordenamiento global). Llegar a una etapa de cierre completa la tarea, por eso pide
/// la confirmación del usuario antes de mover.
/// </summary>
public sealed class PlannerMoverTareasTool : IAgentTool
{
    public const string ToolName = "planner_mover_tareas";
    /// <summary>
    /// Upper bound on distinct task numbers per call. It is checked after duplicates are removed,
    /// so 100 distinct numbers pass and 101 are refused before any service call.
    /// </summary>
    private const int TopeTareas = 100;

    private readonly ICrmComercialService _comercial;
    private readonly IEleccionPendiente _elecciones;

    public PlannerMoverTareasTool(ICrmComercialService comercial, IEleccionPendiente elecciones)
    {
        _comercial = comercial;
        _elecciones = elecciones;
        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Mueve varias tareas del Planner a una etapa de una vez (reorganizar el tablero). La etapa por nombre o\r\nnúmero; llegar a una de cierre completa la tarea y salir de una la reabre. Pide la confirmación del usuario.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["numeros"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" }, ["description"] = "Números de las tareas." },
                    ["etapa"] = new JsonObject { ["type"] = "string", ["description"] = "Etapa destino (nombre o número)." }
                },
                ["required"] = new JsonArray("numeros", "etapa")
            },
            Category = ToolCategory.Ejecucion,
            RequiredCapability = "agent.planner",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(8000, 120)
        };
    }

    public ToolDescriptor Descriptor { get; }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        string alias = context.Principal.AliasDatos;
        var ct = cancellationToken;
        // Entries that are not positive 32-bit integers are dropped silently, and duplicates are
        // removed, so [3, 3, "x", -1, 7] becomes [3, 7]. A missing or non-array "numeros" yields
        // an empty list.
        var numeros = arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty("numeros", out var nums) && nums.ValueKind == JsonValueKind.Array
            ? nums.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var n) && n > 0).Select(x => x.GetInt32()).Distinct().ToList()
            : new List<int>();
        if (numeros.Count == 0)
        {
            return ToolResult.Error("Faltan los números de las tareas.");
        }

        if (numeros.Count > TopeTareas)
        {
            return ToolResult.Error($"Son muchas tareas de una vez (máximo {TopeTareas}).");
        }

        try
        {
            var catalogos = await _comercial.ObtenerCatalogosAsync(alias, ct);
            var tareas = new List<CrmOportunidadDTO>();
            // Tasks are fetched in sequence. A missing number throws KeyNotFoundException into the
            // outer handler, so nothing moves if any task does not exist.
            foreach (var numero in numeros)
            {
                tareas.Add(await _comercial.ObtenerAsync(alias, numero, ct)
                    ?? throw new KeyNotFoundException($"No existe la tarea #{numero}."));
            }

            var tipos = tareas.Select(t => t.Tipo).Distinct().ToList();
            // Candidate stages are the union across all task types, deduplicated by number. This
            // lets the stage name or number match a stage from any type present in the batch.
            var etapasPosibles = tipos.SelectMany(t => CrmEtapas.DelTipo(catalogos, t)).DistinctBy(e => e.Numero)
                .Select(e => (e.Numero, e.Etiqueta)).ToList();
            var (etapa, error) = CrmComercialToolComun.Resolver("etapa", ToolArguments.GetString(arguments, "etapa"), etapasPosibles);
            if (error != null || etapa == null)
            {
                return ToolResult.Error(error ?? "Falta la etapa destino.");
            }

            // Because the candidates are a union, a stage can belong to one task type but not
            // another. This check aborts the whole batch before any change is made.
            var incompatibles = tareas.Where(t => CrmEtapas.DelTipo(catalogos, t.Tipo).All(e => e.Numero != etapa)).ToList();
            if (incompatibles.Count > 0)
            {
                return ToolResult.Error($"Esa etapa no es del tipo de estas tareas: {string.Join(", ", incompatibles.Select(t => $"#{t.Numero}"))}. No moví nada.");
            }

            // A task's current stage is compared through Estado, so tasks already in the target
            // stage are left out of the move and out of the confirmation.
            var aMover = tareas.Where(t => t.Estado != etapa).ToList();
            if (aMover.Count == 0)
            {
                return ToolResult.Ok("Todas las tareas ya estaban en esa etapa.");
            }

            var nombreEtapa = etapasPosibles.First(o => o.Numero == etapa).Etiqueta;
            // At most 15 numbers are listed. With 20 tasks the summary names 15 and ends with " y
            // 5 más".
            var resumen = $"mover {aMover.Count} tarea(s) a {nombreEtapa}: " + string.Join(", ", aMover.Take(15).Select(t => $"#{t.Numero}")) + (aMover.Count > 15 ? $" y {aMover.Count - 15} más" : string.Empty);
            // The key uses the first 10 hex characters of SHA-256 over "stage|sorted numbers". The
            // same move requested in any order maps to the same key, while a different set or
            // stage gives a new one.
            var llave = "planner_mover_tareas:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{etapa}|{string.Join(",", aMover.Select(t => t.Numero).Order())}"))).Substring(0, 10);
            // A non-null result is returned unchanged and ends the call before any task moves.
            var denegado = ConfirmacionHumana.Exigir(_elecciones, context, llave, resumen);
            if (denegado != null)
            {
                return denegado;
            }

            var hechas = new List<string>();
            var fallas = new List<string>();
            foreach (var t in aMover)
            {
                try
                {
                    await _comercial.CambiarEstadoAsync(alias, t.Numero, etapa.Value, ct);
                    hechas.Add($"#{t.Numero}");
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
                {
                    // Una tarea que ya no está no tira a las demás.
                    fallas.Add($"#{t.Numero}: {ex.Message}");
                }
            }

            // With 3 moved and 1 failed, the message reads "3 tarea(s) pasaron a X (#1, #2, #4)."
            // followed by a "No se movieron:" list with one "- #n: message" line per failure.
            return ToolResult.Ok(
                $"{hechas.Count} tarea(s) pasaron a {nombreEtapa}" + (hechas.Count > 0 ? $" ({string.Join(", ", hechas)})" : string.Empty)
                + (fallas.Count > 0 ? $".\nNo se movieron:\n- {string.Join("\n- ", fallas)}" : "."));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // Only these three exception types become error results; any other exception
            // propagates to the caller.
            return ToolResult.Error(ex.Message);
        }
    }
}
