/*
 * Builds a preview of a version reversal without applying it. It reads `numero` and an optional
 * list of `registros` pairs, asks the versions service for a preview, and emits a
 * MaterializeAction card that the chat shows with its buttons. It then returns a Markdown summary
 * of the same preview for the model. The card's proposal id ("r" plus the number) and its
 * serialized record list carry the same selection that the preview used. The card is emitted
 * whenever a preview comes back with a title, even if `Puede` says the reversal cannot be done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Versiones;

namespace SabioAPI.RalbeTia.Tools;

// ============================================================================
//  Revertir una versión
//  =====================
//  La tarjeta propone, con la vista previa que saldría: cuántos registros
//  vuelven, cuáles quedan como están y qué no vuelve. Parcial: `registros`
//  limita a unos registros. La reversión la graba la persona con el botón.
// ============================================================================

/// <summary>
/// Propone —no aplica— la reversión de una versión: la vista previa (lo que
/// volvería, lo que quedaría, lo que no), desde VistaPreviaAsync del servicio
/// de versiones. La tarjeta del chat lleva los botones; `registros` acota la
/// reversión a unos registros puntuales.
/// </summary>
public sealed class RevertirVersionTool : IAgentTool
{
    /// <summary>
    /// The only data source here: every count and list in the card and the summary comes from its
    /// VistaPreviaAsync result.
    /// </summary>
    private readonly IVersionesService _versiones;

    public RevertirVersionTool(IVersionesService versiones)
    {
        _versiones = versiones;
    }

    public const string ToolName = "revertir_version";

    public ToolDescriptor Descriptor { get; } = new()
    {
        Name = ToolName,
        Description =
            "Cuando la persona pide deshacer una acción masiva: arma la tarjeta de la reversión de la versión `numero`, con la\n" +
            "vista previa (cuántos registros vuelven, cuáles quedan como están porque cambiaron después, qué no vuelve, como\n" +
            "las imágenes). Para revertir sólo algunos registros, pasalos en `registros` (TABLA y CLAVE de VERSIONES_DET). No revierte: graba la persona con el botón de la tarjeta. Contale en una frase lo que dice la vista\n" +
            "previa y no pidas el sí en el chat.",
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["numero"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Número de la versión."
                },
                ["registros"] = new JsonObject
                {
                    ["type"] = "array",
                    ["description"] = "Sólo estos registros. Vacío: la versión entera.",
                    ["items"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject
                        {
                            ["tabla"] = new JsonObject { ["type"] = "string" },
                            ["clave"] = new JsonObject { ["type"] = "string" }
                        },
                        ["required"] = new JsonArray("tabla", "clave")
                    }
                }
            },
            ["required"] = new JsonArray("numero")
        },
        Grupo = GruposDeTools.CargasMasivas,
        Category = ToolCategory.Read,
        RequiredCapability = "agent.usar",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(MaxResultChars: 4000, TimeoutSeconds: 120)
    };

    /// <summary>
    /// Falls back to the generic label when `numero` is absent or is not a JSON number, so a
    /// malformed call still gets a description.
    /// </summary>
    public string DescribeCall(JsonElement arguments) =>
        arguments.TryGetProperty("numero", out var numero) && numero.ValueKind == JsonValueKind.Number
            ? $"Preparando la reversión de #{numero.GetInt32()}"
            : "Preparando la reversión";

    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Refuses before any parsing when the principal is looking at another company and
        // EscrituraCruzada.Activa is false for this context.
        if (context.Principal.ConsultaOtraEmpresa && !EscrituraCruzada.Activa(context))
            return ToolResult.Error(
                "Este turno está consultando otra empresa: se revierte en la empresa de la sesión.");

        if (!arguments.TryGetProperty("numero", out var n) || n.ValueKind != JsonValueKind.Number)
            return ToolResult.Error("Falta `numero`: buscalo en VERSIONES (la más nueva primero, por NUMERO).");

        // GetInt32 throws FormatException for a number that is not a whole Int32, such as 2.5.
        int numero = n.GetInt32();
        // An empty list means the whole version, and it is passed to the service as is.
        var registros = new List<VersionClaveDTO>();

        if (arguments.TryGetProperty("registros", out var regs) && regs.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in regs.EnumerateArray())
            {
                // An item is kept only when both fields are present and are strings; others are
                // dropped silently. For example, [{"tabla":"X"}] leaves the list empty, and that
                // becomes a whole-version preview.
                if (r.TryGetProperty("tabla", out var tabla)
                    && r.TryGetProperty("clave", out var clave)
                    && tabla.ValueKind == JsonValueKind.String
                    && clave.ValueKind == JsonValueKind.String)
                {
                    registros.Add(new VersionClaveDTO { Tabla = tabla.GetString(), Clave = clave.GetString() });
                }
            }
        }

        var vista = await _versiones.VistaPreviaAsync(
            numero,
            new VersionRevertirRequestDTO { Registros = registros },
            cancellationToken).ConfigureAwait(false);

        // A preview with no title that also cannot proceed is taken as "version not found". The
        // service's Motivo wins over the generic message.
        if (string.IsNullOrEmpty(vista.Titulo) && !vista.Puede)
            return ToolResult.Error(vista.Motivo ?? $"La versión #{numero} no está.");

        // La tarjeta: el chat la muestra y los botones la mueven.
        await context.Emitter.EmitFactAsync(
            AgentEventType.MaterializeAction,
            new Dictionary<string, object>
            {
                ["tipo"] = "reversion",
                ["propuesta"] = $"r{numero.ToString(CultureInfo.InvariantCulture)}",
                ["cantidad"] = vista.Vuelven,
                ["cuentaDescripcion"] = vista.Titulo,
                ["texto"] = registros.Count == 0 ? null : JsonSerializer.Serialize(registros)
            },
            cancellationToken).ConfigureAwait(false);

        var sb = new StringBuilder();
        sb.Append($"## Reversión de #{numero}: {vista.Titulo}\n\n");
        // Vuelven is shown next to its three parts; the code does not check that they add up to
        // it.
        sb.Append($"Vuelven {vista.Vuelven} (cambios {vista.VuelvenAlAnterior}, se dan de baja {vista.SeDanDeBaja}, vuelven a estar de alta {vista.SeDanDeAlta}); ");
        sb.Append($"quedan como están {vista.Salteados.Count}.\n");

        // Only the first 10 skipped records are itemized; the line above already gives the full
        // count.
        foreach (var s in vista.Salteados.Take(10))
            sb.Append($"- {s.Tabla} {s.Clave}{(s.Descripcion == null ? "" : " " + s.Descripcion)}: {s.Motivo}\n");

        // Every NoVuelven entry is listed, with no cap.
        foreach (string no in vista.NoVuelven)
            sb.Append("No vuelve: ").Append(no).Append('\n');

        // The last line depends on Puede. When the reversal is blocked, Motivo is repeated here
        // after the card was already emitted.
        sb.Append(vista.Puede
            ? "\nLa tarjeta quedó en el chat: revierte la persona con el botón."
            : $"\nNo se puede revertir: {vista.Motivo}");

        return ToolResult.Ok(sb.ToString());
    }
}
