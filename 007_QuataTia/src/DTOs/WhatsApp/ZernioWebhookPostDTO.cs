/*
 * Maps a post object from a webhook payload: content, image url, permalink and two identifiers, id
 * and platformPostId, all nullable strings left null when absent.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookPostDTO
{
    [JsonPropertyName("content")]
    public string? Content { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }

    [JsonPropertyName("permalink")]
    public string? Permalink { get; set; }

    [JsonPropertyName("platformPostId")]
    public string? PlatformPostId { get; set; }
}
