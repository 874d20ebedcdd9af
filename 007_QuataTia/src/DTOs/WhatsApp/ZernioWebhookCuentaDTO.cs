/*
 * Reads cuenta and platform from a webhook account object as nullable strings.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookCuentaDTO
{
    [JsonPropertyName("cuenta")]
    public string? Cuenta { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }
}
