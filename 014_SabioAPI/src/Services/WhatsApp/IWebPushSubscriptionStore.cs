using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Repositorio de suscripciones Web Push por PerId. El alias aparece en la clave porque cada
/// empresa comparte Contexto.PerId == 1 y no queremos mezclar dispositivos de empresas distintas.
/// Un agente humano chequea estas suscripciones junto con RolCrm para mantener paridad de rol.
/// </summary>
public interface IWebPushSubscriptionStore
{
    /// <summary>
    /// Saves a subscription under alias and userId.
    /// </summary>
    void Guardar(string alias, int userId, WebPushSubscribeRequestDTO subscription);

    /// <summary>
    /// Returns whether something was removed.
    /// </summary>
    bool Eliminar(string alias, int userId, string endpoint);

    IReadOnlyList<WebPushSubscriptionRecord> ObtenerPorUsuario(string alias, int userId);

    /// <summary>
    /// Every subscription for the alias, used for broadcasts.
    /// </summary>
    IReadOnlyList<WebPushSubscriptionRecord> ObtenerPorAlias(string alias);

    /// <summary>
    /// Removes an endpoint for any user of the alias, for example one the push service rejected.
    /// </summary>
    void EliminarEndpoint(string alias, string endpoint);
}
