/*
 * Maps a comment from a webhook payload, with its nested author, both post identifiers and its
 * text; isReply is a plain bool that reads as false when missing, unlike the author's nullable
 * isOwnAccount.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookComentarioDTO
{
    [JsonPropertyName("author")]
    public ZernioWebhookAutorDTO? Author { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("isReply")]
    public bool IsReply { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("platformPostId")]
    public string? PlatformPostId { get; set; }

    [JsonPropertyName("postId")]
    public string? PostId { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
