/*
 * Holds one entry of a message's edit history, read from the JSON "text" key.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioEdicionMensajeDTO
{
    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
