/*
 * Reads conversationId, id and messageId from a JSON object into nullable strings; any of them may
 * be absent.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioEnvioDatosDTO
{
    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("messageId")]
    public string? MessageId { get; set; }
}
