/*
 * Describes one specialist run within a turn, serialised as an element of the turn's especialistas
 * array using the same token key names the turn uses at its top level. No code here makes the turn
 * totals equal the sum of its specialists.
 */
using System.Text.Json.Serialization;

namespace RalbeTia.Sdk.Persistence;

/// <summary>Un especialista que corrió dentro del turno, con su consumo propio.</summary>
public sealed class AgentTurnSpecialistMetric
{
    [JsonPropertyName("oficio")]
    public string Oficio { get; init; } = string.Empty;

    [JsonPropertyName("especialista")]
    public string Especialista { get; init; } = string.Empty;

    [JsonPropertyName("modelo")]
    public string? Modelo { get; init; }

    [JsonPropertyName("razonamiento")]
    public string? Razonamiento { get; init; }

    [JsonPropertyName("tokensEntrada")]
    public int TokensEntrada { get; init; }

    [JsonPropertyName("tokensCacheados")]
    public int TokensCacheados { get; init; }

    [JsonPropertyName("tokensEscritosCache")]
    public int TokensEscritosCache { get; init; }

    [JsonPropertyName("tokensEscritosCache1h")]
    public int TokensEscritosCache1h { get; init; }

    [JsonPropertyName("tokensSalida")]
    public int TokensSalida { get; init; }

    [JsonPropertyName("iteraciones")]
    public int Iteraciones { get; init; }

    [JsonPropertyName("segundos")]
    public double Segundos { get; init; }

    /// <summary>
    /// Ok is a bool and Estado a free string; they are set separately, and nothing here stops them
    /// from disagreeing.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("estado")]
    public string? Estado { get; init; }
}
