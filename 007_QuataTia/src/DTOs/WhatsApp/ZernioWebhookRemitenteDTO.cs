/*
 * Maps a sender object from a webhook payload with its id, businessScopedUserId, name, phoneNumber
 * and picture, each a nullable string that stays null when missing.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookRemitenteDTO
{
    [JsonPropertyName("businessScopedUserId")]
    public string? BusinessScopedUserId { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("phoneNumber")]
    public string? PhoneNumber { get; set; }

    [JsonPropertyName("picture")]
    public string? Picture { get; set; }
}
