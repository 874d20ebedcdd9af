/*
 * Maps an author object from a webhook payload; isOwnAccount is a nullable bool, so a missing key
 * stays null, which is distinct from false.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

public class ZernioWebhookAutorDTO
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("isOwnAccount")]
    public bool? IsOwnAccount { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("picture")]
    public string? Picture { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }
}
