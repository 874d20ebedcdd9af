namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Las claves VAPID que identifican al ERP ante los servicios push del navegador
/// (la privada nunca sale del server). En global, no por alias, como el resto de las claves gemelas.
/// </summary>
public interface IWebPushVapidStore
{
    /// <summary>
    /// Shared by all aliases, not stored per company.
    /// </summary>
    string ObtenerClavePublica();
    string ObtenerClavePrivada();
    string ObtenerSubject();
    /// <summary>
    /// Callers should check this before sending anything.
    /// </summary>
    bool EstaConfigurado();
}
