using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioPlantillaDTO
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
