using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Avisos de Web Push al agente (UC CRM_VAPID). Se guardan por alias + usuario porque cada
/// empresa puede usar el mismo Contexto.PerId.
/// </summary>
public interface ICrmWebPushService
{
    /// <summary>
    /// The public VAPID key that browsers need in order to subscribe.
    /// </summary>
    WebPushVapidPublicKeyDTO ObtenerClavePublica();
    /// <summary>
    /// Stores the subscription under both alias and user, since PerId repeats across companies.
    /// </summary>
    WebPushActionResultDTO Suscribir(string alias, int userId, WebPushSubscribeRequestDTO request);
    /// <summary>
    /// Removes the subscription for this endpoint.
    /// </summary>
    WebPushActionResultDTO Desuscribir(string alias, int userId, string endpoint);
    /// <summary>
    /// Notifies about an incoming chat message.
    /// </summary>
    Task NotificarMensajeEntranteAsync(string alias, ChatBandejaDTO chat, CancellationToken ct = default);

    /// <summary>
    /// Manda el aviso a las suscripciones del PerId del agente de esa charla, que es cómo se sabe
    /// quién la tiene tomada. Mientras nadie la tome (EnProcesoPor en 0) no hay un único dueño y por
    /// eso vuelve a avisarles a todos.
    /// </summary>
    Task NotificarAgenteAsync(string alias, int agenteNumero, string titulo, string cuerpo,
        string url, string tag, CancellationToken ct = default);

    /// <summary>
    /// Para lo que le toca a quien sea de la bandeja, como un comentario nuevo en las redes: una cuenta
    /// que alguno agarró afuera de la bandeja, o un mensaje sobre el que todavía no hay conversación.
    /// No es lo que va por NotificarAgenteAsync porque alguien ya tomó eso y mandaría el aviso a nadie.
    /// </summary>
    Task NotificarAgentesAsync(string alias, string titulo, string cuerpo, string url, string tag,
        CancellationToken ct = default);

    /// <summary>
    /// Manda el aviso a las suscripciones de un PerId puntual, sin mirar si es un agente ni quién tomó
    /// qué. Para lo que no es un aviso de la bandeja sino de una superficie aparte: una orden para un
    /// viajante, por ejemplo, que corre desde ReportesHub y no pasa por CRM.
    /// </summary>
    Task NotificarUsuarioAsync(string alias, int usuario, string titulo, string cuerpo,
        string url, string tag, CancellationToken ct = default,
        IReadOnlyList<(string Action, string Title)> acciones = null, int? insignia = null);

    /// <summary>
    /// Si ese PerId tiene algún dispositivo suscripto. El panel CRM lo usa para mostrar el aviso
    /// de "no te va a llegar" antes de que la persona piense que el toggle está andando.
    /// </summary>
    bool TieneSuscripciones(string alias, int usuario);

    /// <summary>
    /// Manda un aviso de prueba al dispositivo actual del agente. Lo usa la sección "Configuración"
    /// que el panel ofrece en la barra lateral para que el agente confirme que su teléfono o PC está
    /// recibiendo los avisos antes de depender de ellos en una charla real.
    /// </summary>
    Task<WebPushTestResultDTO> ProbarAsync(string alias, int userId, string endpointDelDispositivo,
        CancellationToken ct = default);
}
