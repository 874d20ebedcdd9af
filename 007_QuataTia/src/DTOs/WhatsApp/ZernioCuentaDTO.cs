/*
 * Maps an account JSON object; JsonPropertyName binds each property to its exact key, such as
 * profilePictureUrl, and any key that is absent leaves its nullable string null.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioCuentaDTO
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("profilePictureUrl")]
    public string? ProfilePictureUrl { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }
}
