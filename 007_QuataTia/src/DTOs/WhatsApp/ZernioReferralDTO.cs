using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Objeto <c>referral</c>: el anuncio que abrió la conversación. Viene
/// en <c>metadata.referral</c>.
/// </summary>
public class ZernioReferralDTO
{
    /// <summary>
    /// Keys are snake_case, unlike the camelCase ZernioAtribucionAnuncioDTO, so each needs its own
    /// JsonPropertyName.
    /// </summary>
    [JsonPropertyName("ctwa_clid")]
    public string? CtwaClid { get; set; }

    [JsonPropertyName("source_type")]
    public string? SourceType { get; set; }

    [JsonPropertyName("source_id")]
    public string? SourceId { get; set; }

    [JsonPropertyName("headline")]
    public string? Headline { get; set; }

    [JsonPropertyName("source_url")]
    public string? SourceUrl { get; set; }

    /// <summary>
    /// Overlaps SourceId for ad referrals. Which one is filled depends on SourceType.
    /// </summary>
    [JsonPropertyName("ad_id")]
    public string? AdId { get; set; }

    [JsonPropertyName("ref")]
    public string? Ref { get; set; }

    /// <summary>
    /// Null when the referral carries no ad context.
    /// </summary>
    [JsonPropertyName("ads_context_data")]
    public ZernioContextoAnuncioDTO? AdsContextData { get; set; }
}

/// <summary>
/// Datos propios del anuncio dentro de <c>referral.ads_context_data</c>.
/// </summary>
public class ZernioContextoAnuncioDTO
{
    [JsonPropertyName("ad_title")]
    public string? AdTitle { get; set; }
}

/// <summary>
/// Referencia a la historia de Instagram que el cliente respondió o en la que se
/// lo mencionó (<c>metadata.storyReply</c> de un mensaje entrante). <c>storyId</c> es de Instagram, no un id nuestro.
/// </summary>
public class ZernioRespuestaHistoriaDTO
{
    /// <summary>
    /// Null for a message that is not a story reply.
    /// </summary>
    [JsonPropertyName("storyId")]
    public string? StoryId { get; set; }
}
