using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// <c>GET /v1/whatsapp/phone-numbers</c>. La sesión sandbox viene aparte de
/// <see cref="Numbers"/>.
/// </summary>
public class ZernioNumerosRespuestaDTO
{
    /// <summary>
    /// Null when there is no sandbox session. Real numbers always come in Numbers.
    /// </summary>
    [JsonPropertyName("sandbox")]
    public ZernioSandboxDTO? Sandbox { get; set; }

    /// <summary>
    /// Empty list, never null, when the account has no business numbers.
    /// </summary>
    [JsonPropertyName("numbers")]
    public List<ZernioNumeroDTO> Numbers { get; set; } = new();
}
