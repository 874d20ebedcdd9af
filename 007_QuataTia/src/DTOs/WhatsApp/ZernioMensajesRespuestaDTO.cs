/*
 * The message list for one conversation, plus the metadata a message can carry: a quoted message,
 * an interactive reply, the referral and ad that opened the chat, and a story reply or mention.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// <c>GET /v1/inbox/conversations/{id}/messages</c>.
/// </summary>
public class ZernioMensajesRespuestaDTO
{
    [JsonPropertyName("messages")]
    public List<ZernioMensajeDTO> Messages { get; set; } = new();
}

/// <summary>
/// Objeto <c>metadata</c> del mensaje.
/// </summary>
public class ZernioMensajeMetadataDTO
{
    [JsonPropertyName("quotedMessageId")]
    public string? QuotedMessageId { get; set; }

    [JsonPropertyName("interactiveType")]
    public string? InteractiveType { get; set; }

    [JsonPropertyName("interactiveId")]
    public string? InteractiveId { get; set; }

    [JsonPropertyName("referral")]
    public ZernioReferralDTO? Referral { get; set; }

    /// <summary>
    /// Uses the same attribution shape as a conversation's adAttribution.
    /// </summary>
    [JsonPropertyName("ad")]
    public ZernioAtribucionAnuncioDTO? Ad { get; set; }

    [JsonPropertyName("storyReply")]
    public ZernioRespuestaHistoriaDTO? StoryReply { get; set; }

    [JsonPropertyName("isStoryMention")]
    public bool? IsStoryMention { get; set; }
}
