using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioCuentaDTO
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }
}
