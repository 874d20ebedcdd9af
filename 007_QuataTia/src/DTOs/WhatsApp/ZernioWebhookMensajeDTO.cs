/*
 * Maps a message carried in a webhook payload, with its sender, attachments, metadata, platform
 * identifiers, send time and text; Attachments starts as an empty list, so a payload without that
 * key still yields a usable collection.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookMensajeDTO
{
    [JsonPropertyName("attachments")]
    public List<ZernioAdjuntoDTO> Attachments { get; set; } = new();

    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("direction")]
    public string? Direction { get; set; }

    /// <summary>
    /// Not serialized: true only when Direction equals "incoming" ignoring case, so a null
    /// Direction gives false.
    /// </summary>
    [JsonIgnore]
    public bool EsEntrante => string.Equals(Direction, "incoming", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("metadata")]
    public ZernioMensajeMetadataDTO Metadata { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("platformMessageId")]
    public string? PlatformMessageId { get; set; }

    [JsonPropertyName("sender")]
    public ZernioWebhookRemitenteDTO? Sender { get; set; }

    [JsonPropertyName("sentAt")]
    public DateTime? SentAt { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
