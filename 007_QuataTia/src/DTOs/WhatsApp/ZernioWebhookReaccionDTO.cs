/*
 * Maps a reaction object: action, emoji and two message identifiers, messageId and
 * platformMessageId, read as nullable strings.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookReaccionDTO
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("emoji")]
    public string? Emoji { get; set; }

    [JsonPropertyName("messageId")]
    public string? MessageId { get; set; }

    [JsonPropertyName("platformMessageId")]
    public string? PlatformMessageId { get; set; }
}
