/*
 * Maps a template's name and its components list, which starts empty rather than null.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioPlantillaDTO
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("components")]
    public List<ZernioPlantillaComponenteDTO> Components { get; set; } = new();
}
