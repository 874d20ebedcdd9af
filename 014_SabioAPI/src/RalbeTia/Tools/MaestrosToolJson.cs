/*
 * Static helpers shared by the master-data tools. They read a decimal argument, build the write
 * session from the emitter's session and turn ids plus the user, refuse writes when the turn looks
 * at another company without an active cross-company write, and emit an artifact event describing
 * the current draft. They also append the draft's real state to a response text.
 * `EmitirDraftAsync` and `ConEstadoDelBorrador` both build their session through `Sesion`, so both
 * address the same draft session.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Ayudas comunes de las tools de maestros: la sesión de escritura, el bloqueo
/// cuando el turno mira otra empresa, el evento de la tarjeta del borrador y el
/// estado real del borrador anexado a la respuesta.
/// </summary>
internal static class MaestrosToolJson
{
    public static decimal? Importe(JsonElement arguments, string nombre)
        => ToolArguments.GetDecimal(arguments, nombre);

    public static MaestroWriteSesion Sesion(ToolExecutionContext context)
        => new(context.Emitter.SessionId, context.Emitter.TurnId, context.Principal.Usuario);

    /// <summary>
    /// A null return means the write may go ahead. Otherwise the caller gets a ready-made error
    /// result.
    /// </summary>
    public static ToolResult? SiMiraOtraEmpresa(ToolExecutionContext context)
        => context.Principal.ConsultaOtraEmpresa && !EscrituraCruzada.Activa(context)
            ? ToolResult.Error("Este turno está consultando otra empresa. Volvé a la empresa de la sesión para grabar.")
            : null;

    public static async Task EmitirDraftAsync(IMaestrosIAService maestros, ToolExecutionContext context, CancellationToken cancellationToken)
    {
        // When the service is the concrete `MaestrosIAService`, the draft for this session is
        // published. If the service is another type, or publishing yields null, the last draft for
        // the alias and user is used instead.
        var draft = (maestros as MaestrosIAService)?.PublicarDraft(Sesion(context), context.Principal.AliasDatos, context.Principal.Alias)
            ?? maestros.UltimoDraft(context.Principal.Alias, context.Principal.Usuario);
        // Without a draft no event is emitted.
        if (draft is null) return;
        await context.Emitter.EmitFactAsync(AgentEventType.Artifact, new Dictionary<string, object?>
        {
            ["tipo"] = "maestros",
            ["propuesta"] = draft.Id,
            ["renglones"] = draft.Revision,
            ["cantidad"] = draft.Items.Count,
            ["cuentaDescripcion"] = draft.Items.Count == 1 ? draft.Items[0].Titulo : draft.Items.Count + " cambios"
        }, cancellationToken, AgentEventAudience.All).ConfigureAwait(false);
    }

    /// <summary>
    /// Trailing whitespace is trimmed so the separator always follows the body after exactly one
    /// blank line.
    /// </summary>
    public static string ConEstadoDelBorrador(IMaestrosIAService maestros, ToolExecutionContext context, string cuerpo)
        => cuerpo.TrimEnd() + "\n\n--- ESTADO REAL DEL BORRADOR (esto es lo que ve el humano en la tarjeta; no hace falta `borrador_maestros ver`) ---\n"
            + maestros.VerBorrador(context.Principal.AliasDatos, Sesion(context));
}
