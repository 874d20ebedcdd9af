/*
 * One event posted by the provider to the receiver, read into a single flat shape whatever its
 * type. Which nested block is filled depends on the event (message, reaction, comment, post or
 * error), so a consumer must check each one for null. The same data can arrive nested and also as
 * loose top-level fields such as accountId or conversationId.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Cuerpo del evento que Zernio manda al receptor.
/// Lleva los campos sueltos <b>y</b> los anidados (<c>message</c>, <c>conversation</c>, <c>account</c>).
/// </summary>
public class ZernioWebhookEventoDTO
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The event type. Nothing in this shape ties it to a block, so the consumer reads Event to
    /// know which nested object to use.
    /// </summary>
    [JsonPropertyName("event")]
    public string? Event { get; set; }

    [JsonPropertyName("message")]
    public ZernioWebhookMensajeDTO? Message { get; set; }

    [JsonPropertyName("conversation")]
    public ZernioWebhookConversacionDTO? Conversation { get; set; }

    [JsonPropertyName("account")]
    public ZernioWebhookCuentaDTO? Account { get; set; }

    /// <summary>
    /// Same metadata type as a polled message, so referral and ad parse the same way here.
    /// </summary>
    [JsonPropertyName("metadata")]
    public ZernioMensajeMetadataDTO? Metadata { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTime? Timestamp { get; set; }

    [JsonPropertyName("reaction")]
    public ZernioWebhookReaccionDTO? Reaction { get; set; }

    [JsonPropertyName("comment")]
    public ZernioWebhookComentarioDTO? Comment { get; set; }

    [JsonPropertyName("post")]
    public ZernioWebhookPostDTO? Post { get; set; }

    [JsonPropertyName("error")]
    public ZernioWebhookErrorDTO? Error { get; set; }

    [JsonPropertyName("statusAt")]
    public DateTime? StatusAt { get; set; }

    [JsonPropertyName("editHistory")]
    public List<ZernioEdicionMensajeDTO>? EditHistory { get; set; }

    [JsonPropertyName("editedAt")]
    public DateTime? EditedAt { get; set; }

    [JsonPropertyName("accountId")]
    public string? AccountId { get; set; }

    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("platformMessageId")]
    public string? PlatformMessageId { get; set; }

    [JsonPropertyName("eventName")]
    public string? EventName { get; set; }

    [JsonPropertyName("ctwaClid")]
    public string? CtwaClid { get; set; }

    [JsonPropertyName("detectedAt")]
    public DateTime? DetectedAt { get; set; }
}
