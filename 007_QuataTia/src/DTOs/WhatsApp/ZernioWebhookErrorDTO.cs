/*
 * Maps an error object: code is a nullable int, so a missing code stays null rather than 0, and
 * the text keys are nullable strings.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookErrorDTO
{
    [JsonPropertyName("code")]
    public int? Code { get; set; }

    [JsonPropertyName("explanation")]
    public string? Explanation { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }
}
