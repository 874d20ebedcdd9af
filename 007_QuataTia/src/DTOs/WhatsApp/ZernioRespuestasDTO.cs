using System.Text.Json.Serialization;

namespace QuataTia.DTOs.WhatsApp;

/// <summary>
/// Subconjunto del payload del webhook conversation.created: suficiente
/// para ubicar la conversación y el anuncio que la originó.
/// Los demás campos se ignoran a propósito en vez de mapearlos uno por uno.
/// </summary>
public class ZernioWebhookConversacionDTO
{
    /// <summary>
    /// Only these five fields are mapped; System.Text.Json skips any other payload property by
    /// default, so new webhook fields never break deserialization.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("participantId")]
    public string? ParticipantId { get; set; }

    [JsonPropertyName("participantName")]
    public string? ParticipantName { get; set; }

    [JsonPropertyName("metadata")]
    public ZernioConversacionMetadataDTO? Metadata { get; set; }

    [JsonPropertyName("adAttribution")]
    public ZernioAtribucionAnuncioDTO? AdAttribution { get; set; }
}

/// <summary>
/// Resultado de GET /v1/whatsapp/templates?accountId=...
/// </summary>
public class ZernioPlantillasDTO
{
    [JsonPropertyName("templates")]
    public List<ZernioPlantillaDTO> Templates { get; set; } = new();
}

public class ZernioDatasetDTO
{
    [JsonPropertyName("datasetId")]
    public string? DatasetId { get; set; }

    /// <summary>
    /// Nullable so a reply that omits the flag reads as null rather than as false.
    /// </summary>
    [JsonPropertyName("created")]
    public bool? Created { get; set; }
}

/// <summary>
/// Resumen síncrono del envío de conversiones.
/// </summary>
public class ZernioConversionRespuestaDTO
{
    /// <summary>
    /// Defaults to 0 when the reply omits the field, so a missing count cannot be told apart from a
    /// real zero.
    /// </summary>
    [JsonPropertyName("eventsReceived")]
    public int EventsReceived { get; set; }

    [JsonPropertyName("eventsFailed")]
    public int EventsFailed { get; set; }

    /// <summary>
    /// Starts as an empty list, so a reply without failures still gives a non-null list.
    /// </summary>
    [JsonPropertyName("failures")]
    public List<ZernioConversionFallaDTO> Failures { get; set; } = new();

    [JsonPropertyName("traceId")]
    public string? TraceId { get; set; }
}
