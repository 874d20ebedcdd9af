/*
 * Lists or wholly replaces the company's Planner labels, addressed by name. With no label array it
 * only lists the stored ones; with one, it builds the complete new list, matching each entry to a
 * stored label by normalized name so that label keeps its id, name and color unless overridden.
 * Stored labels left out are named as deleted in a description, and a hash of the new list is
 * checked against a human confirmation before anything is saved. Only after that check passes is
 * the config saved, and the result lists what was stored.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// Las etiquetas del Planner (listarlas, crearlas, renombrarlas, cambiarles el
/// color o borrarlas), hablando siempre por su nombre.
///
/// Es destructiva en el sentido de que la lista que llega es la que queda: si
/// una etiqueta no viene, se borra — y las tareas que la tenían puesta dejan de
/// mostrarla.
/// </summary>
public sealed class PlannerEtiquetasTool : IAgentTool
{
    public const string ToolName = "planner_etiquetas";

    private readonly ICrmPlannerService _planner;
    private readonly IEleccionPendiente _elecciones;

    public PlannerEtiquetasTool(ICrmPlannerService planner, IEleccionPendiente elecciones)
    {
        _planner = planner;
        _elecciones = elecciones;

        Descriptor = new ToolDescriptor
        {
            Name = ToolName,
            Description =
                "Las etiquetas del Planner de la empresa. Sin etiquetas, las lista. Con etiquetas, las deja exactamente así:\r\n"
                + "las existentes por nombre (con nombre_nuevo para renombrar), las nuevas sólo con nombre; la que no viene se\r\n"
                + "borra (las tareas que la tenían dejan de mostrarla). color: #RRGGBB. Pide la confirmación del usuario.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["etiquetas"] = new JsonObject
                    {
                        ["type"] = "array",
                        ["items"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["properties"] = new JsonObject
                            {
                                ["nombre"] = new JsonObject { ["type"] = "string" },
                                ["nombre_nuevo"] = new JsonObject { ["type"] = "string" },
                                ["color"] = new JsonObject { ["type"] = "string", ["description"] = "#RRGGBB" },
                            },
                            ["required"] = new JsonArray("nombre"),
                        },
                    },
                },
            },
            Category = ToolCategory.External,
            RequiredCapability = "agent.planner",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(6_000, 60),
        };
    }

    public ToolDescriptor Descriptor { get; }

    public async Task<ToolResult> ExecuteAsync(JsonElement arguments, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // The same data alias is used both to read the config and to save it, so the replacement
        // applies to the list that was read.
        string aliasDatos = context.Principal.AliasDatos;

        try
        {
            // Read before the arguments are checked, so listing and name matching both use the
            // stored labels.
            CrmPlannerConfigDTO config = _planner.LeerConfig(aliasDatos);

            // A missing, non-array or empty "etiquetas" value falls back to listing, so an empty
            // array can never delete every label.
            if (arguments.ValueKind != JsonValueKind.Object ||
                !arguments.TryGetProperty("etiquetas", out JsonElement etiquetasArg) ||
                etiquetasArg.ValueKind != JsonValueKind.Array ||
                etiquetasArg.GetArrayLength() <= 0)
            {
                return ToolResult.Ok(Listar(config.Etiquetas));
            }

            List<CrmPlannerEtiquetaDTO> nuevas = new();
            foreach (JsonElement elemento in etiquetasArg.EnumerateArray())
            {
                // Names are trimmed, so a blank name also fails and aborts the whole request
                // before anything is saved.
                string nombre = ToolArguments.GetString(elemento, "nombre")?.Trim();
                if (string.IsNullOrEmpty(nombre))
                {
                    return ToolResult.Error("Hay una etiqueta sin nombre.");
                }

                // Only the first stored label whose normalized name matches is taken; no match
                // means the entry is a new label.
                CrmPlannerEtiquetaDTO? actual = config.Etiquetas.FirstOrDefault(x =>
                    McpPlanner.Normalizar(x.Nombre) == McpPlanner.Normalizar(nombre));
                // Each field prefers the input, then the stored value, then a default. Example:
                // stored "Urgente" with id "a1b2c3d4", input nombre "urgente" and nombre_nuevo
                // "Crítica" gives id "a1b2c3d4", name "Crítica" and the stored color. A new label
                // gets the first 8 hex characters of a fresh Guid and, without a color, "#6b7280".
                nuevas.Add(new CrmPlannerEtiquetaDTO
                {
                    Id = actual?.Id ?? Guid.NewGuid().ToString("N")[..8],
                    Nombre = ToolArguments.GetString(elemento, "nombre_nuevo")?.Trim() is { Length: > 0 } renombrada ? renombrada : actual?.Nombre ?? nombre,
                    Color = ToolArguments.GetString(elemento, "color")?.Trim() is { Length: > 0 } color ? color : actual?.Color ?? "#6b7280",
                });
            }

            // Stored labels whose id no new entry carries. Example: stored A and B, input only A,
            // so B ends up here and is shown under "Se borran".
            List<string> quedanFuera = config.Etiquetas.Where(x => nuevas.All(n => n.Id != x.Id)).Select(x => x.Nombre).ToList();
            string descripcion =
                "dejar las etiquetas del Planner así: " + string.Join(", ", nuevas.Select(n => n.Nombre)) +
                (quedanFuera.Count > 0 ? ". Se borran: " + string.Join(", ", quedanFuera) : string.Empty);

            // The signature hashes the complete new list, including the ids of stored labels, so the
            // confirmation applies only to exactly that list. Example: "planner_etiquetas:" followed by the
            // first 10 hex characters of the SHA-256 hash.
            string firma = "planner_etiquetas:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                nuevas.Select(n => new { Id = config.Etiquetas.Any(x => x.Id == n.Id) ? n.Id : null, n.Nombre, n.Color }))))).Substring(0, 10);
            // A non-null result means the confirmation is not satisfied yet, so it is returned
            // unchanged and nothing is saved.
            ToolResult? bloqueada = ConfirmacionHumana.Exigir(_elecciones, context, firma, descripcion);
            if (bloqueada is not null)
            {
                return bloqueada;
            }

            // The reply is built from the returned config, so it shows what was actually stored.
            CrmPlannerConfigDTO guardada = await _planner.GuardarConfigAsync(aliasDatos, new CrmPlannerConfigDTO { Etiquetas = nuevas }, cancellationToken);
            return ToolResult.Ok("Listo.\n" + Listar(guardada.Etiquetas));
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
        {
            return ToolResult.Error(exception.Message);
        }
    }

    /// <summary>
    /// One line per label, for example "- Urgente · #ef4444".
    /// </summary>
    private static string Listar(List<CrmPlannerEtiquetaDTO> etiquetas) =>
        "Etiquetas del Planner:\n" + string.Join("\n", etiquetas.Select(e => "- " + e.Nombre + " · " + e.Color));
}
