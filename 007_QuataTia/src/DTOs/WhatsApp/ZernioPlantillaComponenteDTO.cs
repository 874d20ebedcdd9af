using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Un componente de una plantilla de WhatsApp (BODY, HEADER, ...), con su texto.
/// </summary>
public class ZernioPlantillaComponenteDTO
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}
