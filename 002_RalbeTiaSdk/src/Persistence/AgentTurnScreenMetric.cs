using System.Text.Json.Serialization;

namespace RalbeTia.Sdk.Persistence;

/// <summary>Pantalla desde la que se hizo la pregunta del turno.</summary>
public sealed class AgentTurnScreenMetric
{
    [JsonPropertyName("codigo")]
    public string Codigo { get; init; } = string.Empty;

    [JsonPropertyName("label")]
    public string? Label { get; init; }
}
