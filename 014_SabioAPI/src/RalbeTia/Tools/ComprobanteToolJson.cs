using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Helpers comunes de las tools de comprobantes: la sesión del chat y la
/// publicación del borrador como evento de hecho.
/// </summary>
internal static class ComprobanteToolJson
{
    public static ComprobanteWriteSesion Sesion(ToolExecutionContext context)
        => new(context.Emitter.SessionId, context.Emitter.TurnId, context.Principal.Usuario);

    public static ToolResult? SiMiraOtraEmpresa(ToolExecutionContext context)
    {
        // Allowed when the turn is on its own company, or when cross-company writing is active for
        // this context.
        if (!context.Principal.ConsultaOtraEmpresa || EscrituraCruzada.Activa(context)) return null;
        return ToolResult.Error(
            "Este turno está consultando otra empresa. Volvé a la empresa de la sesión para configurar.");
    }

    /// <summary>
    /// Publica el borrador que el chat acaba de armar para que la consola lo
    /// levante en vivo. Si no hay uno para publicar, se usa el último del usuario;
    /// si tampoco hay, no sale nada.
    /// </summary>
    public static async Task EmitirDraftAsync(IComprobantesIAService comprobantes, ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Falls back to the user's last draft when nothing new is pending publication, so the
        // console still gets a current card.
        var actual = comprobantes.PublicarDraft(Sesion(context), context.Principal.AliasDatos, context.Principal.Alias)
                     ?? comprobantes.UltimoDraft(context.Principal.Alias, context.Principal.Usuario);
        if (actual == null) return;

        await context.Emitter.EmitFactAsync(AgentEventType.ComprobantePropuesta,
            new Dictionary<string, object>
            {
                ["tipo"] = "comprobantes",
                ["propuesta"] = actual.Id,
                ["renglones"] = actual.Revision,
                ["cantidad"] = actual.Items.Count,
                ["cuentaDescripcion"] = actual.Items.Count == 1 ? actual.Items[0].Titulo : $"{actual.Items.Count} cambios"
            },
            cancellationToken, audience: AgentEventAudience.Console).ConfigureAwait(false);
    }

    /// <summary>
    /// Lo que una tool le devuelve al modelo trae después el estado real del
    /// borrador —lo mismo que la tarjeta le muestra al humano—, para que el chat
    /// no ande suponiendo lo que ya guardó.
    /// </summary>
    public static string ConEstadoDelBorrador(IComprobantesIAService comprobantes, ToolExecutionContext context,
        string cuerpo)
    {
        var estado = comprobantes.VerBorrador(context.Principal.AliasDatos, Sesion(context)).Mensaje;
        // Trailing whitespace is trimmed so the separator always follows the message with exactly
        // one blank line.
        return cuerpo.TrimEnd() + "\n\n--- ESTADO REAL DEL BORRADOR (esto es lo que ve el humano en la tarjeta) ---\n" + estado;
    }
}
