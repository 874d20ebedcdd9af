/*
 * Maps a message JSON object with its attachments, optional edit history and metadata; dates bind
 * to nullable DateTime, and isDeleted and isEdited fall back to false when absent.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioMensajeDTO
{
    /// <summary>
    /// Starts as an empty list, so a payload without attachments still gives a non-null list.
    /// </summary>
    [JsonPropertyName("attachments")]
    public List<ZernioAdjuntoDTO> Attachments { get; set; } = new();

    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("direction")]
    public string? Direction { get; set; }

    [JsonPropertyName("editHistory")]
    public List<ZernioEdicionMensajeDTO>? EditHistory { get; set; }

    [JsonPropertyName("editedAt")]
    public DateTime? EditedAt { get; set; }

    /// <summary>
    /// Derived from Direction and excluded from JSON; "incoming" or "INCOMING" gives true, while
    /// null gives false.
    /// </summary>
    [JsonIgnore]
    public bool EsEntrante => string.Equals(Direction, "incoming", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("isDeleted")]
    public bool IsDeleted { get; set; }

    [JsonPropertyName("isEdited")]
    public bool IsEdited { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("metadata")]
    public ZernioMensajeMetadataDTO? Metadata { get; set; }

    [JsonPropertyName("senderName")]
    public string? SenderName { get; set; }
}
