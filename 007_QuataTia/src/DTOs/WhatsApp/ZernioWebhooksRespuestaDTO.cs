using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Todos los webhooks registrados del workspace.
/// </summary>
public class ZernioWebhooksRespuestaDTO
{
    /// <summary>
    /// Empty when nothing is registered, which is the case where WebhookRegistrado is false.
    /// </summary>
    [JsonPropertyName("webhooks")]
    public List<ZernioWebhookDTO> Webhooks { get; set; } = new();
}
