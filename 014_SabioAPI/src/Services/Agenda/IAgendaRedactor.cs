namespace SabioAPI.Services.Agenda;

/// <summary>
/// La redacción del aviso de un recordatorio para el celular y para WhatsApp.
/// </summary>
public interface IAgendaRedactor
{
    /// <summary>Redacta el aviso del usuario con los datos del recordatorio.</summary>
    Task<AgendaAvisoRedactado> RedactarAsync(string alias, short usuario, AgendaAvisoDatos datos, CancellationToken ct);
}
