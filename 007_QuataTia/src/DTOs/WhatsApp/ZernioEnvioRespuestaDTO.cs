using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Respuesta de un envío: la confirmación de que Zernio aceptó.
/// </summary>
public class ZernioEnvioRespuestaDTO
{
    /// <summary>
    /// Null when the provider accepted the send without returning data.
    /// </summary>
    [JsonPropertyName("data")]
    public ZernioEnvioDatosDTO? Data { get; set; }
}
