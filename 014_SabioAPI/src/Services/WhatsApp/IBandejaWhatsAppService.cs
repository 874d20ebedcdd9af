using QuataTia.DTOs.CRM;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.WhatsApp;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// The messaging inbox per alias: chats, replies, assignment, notices to subscribers and per-cycle
/// template bookkeeping.
/// </summary>
public interface IBandejaWhatsAppService
{
    /// <summary>
    /// forzarRefresco skips cached state, and refrescarIndice also refreshes the index.
    /// </summary>
    Task<BandejaRespuestaDTO> ObtenerAsync(string alias, bool forzarRefresco = false, CancellationToken ct = default,
        bool refrescarIndice = false);
    /// <summary>
    /// Marks the chat as read unless marcarLeido is false.
    /// </summary>
    Task<List<MensajeChatDTO>> ObtenerMensajesAsync(string alias, string chatId, bool marcarLeido = true, CancellationToken ct = default);
    /// <summary>
    /// Messages in the account's current cycle, looked up by account rather than by chat.
    /// </summary>
    Task<List<MensajeChatDTO>> ObtenerMensajesDelCicloAsync(string alias, int cuentaNumint, CancellationToken ct = default);
    Task<string> ReaccionarAsync(string alias, string chatId, string mensajeId, string emoji, CancellationToken ct = default);
    /// <summary>
    /// replyToPlatformMessageId is optional; null sends a plain reply that quotes nothing.
    /// </summary>
    Task<ResponderChatResultDTO> ResponderAsync(string alias, string chatId, string texto, int agenteNumero,
        string replyToPlatformMessageId = null, CancellationToken ct = default);
    /// <summary>
    /// Assigns the chat to the agent given.
    /// </summary>
    Task<ResponderChatResultDTO> TomarAsync(string alias, string chatId, int agenteNumero, CancellationToken ct = default);
    /// <summary>
    /// Hands the chat to an AI agent; ticketPasado is optional.
    /// </summary>
    Task<ResponderChatResultDTO> AtenderConAgenteIAAsync(string alias, string chatId, int agenteCrm, bool esVenta,
        int? ticketPasado, CancellationToken ct = default);
    /// <summary>
    /// Records that an agent is in the chat, and returns nothing.
    /// </summary>
    void RegistrarPresencia(string alias, string chatId, int agenteNumero, string agenteNombre);
    /// <summary>
    /// Applies an incoming webhook event and returns the chat as it now stands.
    /// </summary>
    Task<ChatBandejaDTO> AplicarMensajeAsync(string alias, ZernioWebhookEventoDTO evento, CancellationToken ct = default);
    /// <summary>El agente IA sale de la charla al quedar cerrado el ticket de la cuenta, hasta que el
    /// cliente escriba de nuevo. No toca nada si esa charla no era de un agente IA.</summary>
    Task SilenciarPorCierreTicketAsync(string alias, int cuentaNumint, CancellationToken ct = default);
    /// <summary>
    /// rechazar as false reverses a rejection.
    /// </summary>
    Task<string> RechazarAsync(string alias, string chatId, bool rechazar, CancellationToken ct = default);
    string ObtenerConversacionDeCuenta(string alias, int cuentaNumint);
    /// <summary>
    /// Streams events for the alias until ct is cancelled.
    /// </summary>
    IAsyncEnumerable<BandejaEventoDTO> SuscribirseAsync(string alias, CancellationToken ct);
    /// <summary>
    /// Avisa que un ticket se grabó o se cambió por fuera de la bandeja (otra superficie, otro
    /// alias). Cada aviso vuelve a leer el ERP, por eso este se junta con otros dentro de una
    /// misma ventana: cierres masivos y aperturas de cuenta grababan muchos tickets seguidos y la
    /// bandeja repetía la consulta por cada uno.
    /// </summary>
    void AvisarCambioDeTicket(string alias, int ticketNumero);
    /// <summary>
    /// The Avisar methods push changes to subscribers without waiting.
    /// </summary>
    void AvisarComentario(string alias, ComentarioRedDTO comentario);
    void AvisarClasificacion(string alias, string chatId, CrmTriageDTO clasificacion);
    void AvisarEstadoMensaje(string alias, IReadOnlyCollection<string> ids, EstadoMensajeCrm estado);
    Task AvisarEdicionMensajeAsync(string alias, string conversacionId, IReadOnlyCollection<string> ids,
        MensajeEditadoChatDTO edicion, CancellationToken ct = default);
    void AvisarEstadoDelCanal(string alias);
    void InvalidarHidratacion(string alias);
    string ObtenerFotoUrl(string alias, string chatId);
    void AvisarCambioDeCuenta(string alias, int cuentaId);
    /// <summary>
    /// Reserves a template once per unaVezPor period; it returns false when that template is
    /// already reserved or sent.
    /// </summary>
    bool TryReservarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor);
    bool TryReservarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor);
    /// <summary>
    /// Frees a reservation whose send failed, so it can be tried again.
    /// </summary>
    void LiberarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor);
    void LiberarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor);
    /// <summary>
    /// Reports whether the template was already sent in this cycle.
    /// </summary>
    bool PlantillaSalioEnElCiclo(string alias, string chatId, string plantillaId);
    bool PlantillaSalioEnElCicloPorCuenta(string alias, int cuentaNumint, string plantillaId);
    /// <summary>
    /// Records a send that happened without a prior reservation.
    /// </summary>
    void AnotarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor);
    void AnotarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor);
}
