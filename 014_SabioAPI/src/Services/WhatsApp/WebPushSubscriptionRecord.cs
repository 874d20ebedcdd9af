namespace SabioAPI.Services.WhatsApp;

/*
 * Una suscripción Web Push (VAPID) de un navegador.
 */
public sealed class WebPushSubscriptionRecord
{
    /*
     * El endpoint del navegador.
     */
    public string Endpoint { get; set; } = string.Empty;

    /*
     * La llave pública y el secreto de autorización del navegador.
     */
    public string P256dh { get; set; } = string.Empty;

    /// <summary>
    /// Together with P256dh, these are the browser's keys needed to encrypt the payload, not this
    /// server's VAPID keys.
    /// </summary>
    public string Auth { get; set; } = string.Empty;

    /*
     * El usuario dueño de la suscripción.
     */
    public int UserId { get; set; }

    /*
     * El user-agent del navegador, solo informativo.
     */
    public string? UserAgent { get; set; }

    /*
     * Cuándo se guardó o se refrescó la suscripción, en UTC.
     */
    public DateTime UpdatedAtUtc { get; set; }
}
