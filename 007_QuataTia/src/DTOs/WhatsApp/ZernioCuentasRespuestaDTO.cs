using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// <c>GET /v1/accounts</c>. Cada redesocial conectada con su id — perfil de
/// Facebook, página de Instagram, número de WhatsApp — porque el envío exige el
/// <c>accountId</c> de la cuenta por la que tiene que salir.
/// </summary>
public class ZernioCuentasRespuestaDTO
{
    /// <summary>
    /// Missing in the response means an empty list rather than null, so callers can iterate without
    /// a null check.
    /// </summary>
    [JsonPropertyName("accounts")]
    public List<ZernioCuentaDTO> Accounts { get; set; } = new();
}
