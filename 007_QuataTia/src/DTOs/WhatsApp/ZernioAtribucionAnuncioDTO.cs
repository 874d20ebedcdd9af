/*
 * Ad attribution attached by the provider to a conversation or message, bound through the
 * camelCase names in each JsonPropertyName; every field is nullable, so absent keys stay null.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// La variante con <c>name</c> y sin <c>snapshot</c>: /inbox y el webhook.
/// </summary>
public class ZernioAtribucionAnuncioDTO
{
    [JsonPropertyName("adId")]
    public string? AdId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("campaignName")]
    public string? CampaignName { get; set; }

    [JsonPropertyName("campaignId")]
    public string? CampaignId { get; set; }

    [JsonPropertyName("adSetId")]
    public string? AdSetId { get; set; }

    [JsonPropertyName("adSetName")]
    public string? AdSetName { get; set; }

    [JsonPropertyName("adAccountId")]
    public string? AdAccountId { get; set; }

    /// <summary>
    /// Nullable, so a missing flag stays distinct from false.
    /// </summary>
    [JsonPropertyName("synced")]
    public bool? Synced { get; set; }
}
