/*
 * Reads only the JSON "message" key into a nullable string.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioConversionFallaDTO
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
