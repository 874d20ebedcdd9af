/*
 * Maps a JSON attachment object to nullable strings, binding the camelCase keys filename,
 * mimeType, type and url, so any missing key stays null.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioAdjuntoDTO
{
    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("mimeType")]
    public string? MimeType { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }
}
