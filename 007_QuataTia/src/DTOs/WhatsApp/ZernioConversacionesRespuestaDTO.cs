/*
 * Shapes for reading the provider's conversation list: the response wraps a data array of
 * conversations, and each conversation can carry ad attribution and a metadata block with the
 * ctwa_* fields. Every member is bound by the JSON name in its attribute, so the C# property names
 * never reach the wire.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// <c>GET /v1/inbox/conversations?platform=whatsapp</c>.
/// </summary>
public class ZernioConversacionesRespuestaDTO
{
    /// <summary>
    /// Starts as an empty list, so a response without the data key still yields an empty Data to
    /// iterate.
    /// </summary>
    [JsonPropertyName("data")]
    public List<ZernioConversacionDTO> Data { get; set; } = new();
}

/// <summary>
/// Una conversación de la bandeja de entrada.
/// </summary>
public class ZernioConversacionDTO
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("accountId")]
    public string? AccountId { get; set; }

    [JsonPropertyName("participantId")]
    public string? ParticipantId { get; set; }

    [JsonPropertyName("participantName")]
    public string? ParticipantName { get; set; }

    [JsonPropertyName("participantPicture")]
    public string? ParticipantPicture { get; set; }

    [JsonPropertyName("lastMessage")]
    public string? LastMessage { get; set; }

    /// <summary>
    /// System.Text.Json parses this as an ISO 8601 date; any other format makes deserialization
    /// throw.
    /// </summary>
    [JsonPropertyName("updatedTime")]
    public DateTime? UpdatedTime { get; set; }

    /// <summary>
    /// Nullable, so an absent count stays null instead of reading as zero unread.
    /// </summary>
    [JsonPropertyName("unreadCount")]
    public int? UnreadCount { get; set; }

    [JsonPropertyName("adAttribution")]
    public ZernioAtribucionAnuncioDTO? AdAttribution { get; set; }

    [JsonPropertyName("metadata")]
    public ZernioConversacionMetadataDTO? Metadata { get; set; }
}

/// <summary>
/// <c>metadata.ctwa_*</c>.
/// </summary>
public class ZernioConversacionMetadataDTO
{
    /// <summary>
    /// These keys are snake_case, unlike the camelCase of the conversation itself.
    /// </summary>
    [JsonPropertyName("ctwa_clid")]
    public string? CtwaClid { get; set; }

    [JsonPropertyName("ctwa_captured_at")]
    public DateTime? CtwaCapturedAt { get; set; }

    [JsonPropertyName("ctwa_source_id")]
    public string? CtwaSourceId { get; set; }

    [JsonPropertyName("ctwa_source_url")]
    public string? CtwaSourceUrl { get; set; }

    [JsonPropertyName("ctwa_headline")]
    public string? CtwaHeadline { get; set; }

    [JsonPropertyName("ctwa_source_type")]
    public string? CtwaSourceType { get; set; }
}
