/*
 * Records one tool call as an element of the turn's tools array. Filas and Ms are nullable so a
 * call without a row count or a timing can leave them unset.
 */
using System.Text.Json.Serialization;

namespace RalbeTia.Sdk.Persistence;

/// <summary>Una llamada a herramienta dentro del turno.</summary>
public sealed class AgentTurnToolMetric
{
    [JsonPropertyName("tool")]
    public string Tool { get; init; } = string.Empty;

    [JsonPropertyName("args")]
    public string? Args { get; init; }

    /// <summary>
    /// At this level "error" is a bool, while the turn-level "error" key holds a string.
    /// </summary>
    [JsonPropertyName("error")]
    public bool Error { get; init; }

    [JsonPropertyName("filas")]
    public int? Filas { get; init; }

    [JsonPropertyName("ms")]
    public long? Ms { get; init; }

    [JsonPropertyName("detalle")]
    public string? Detalle { get; init; }
}
