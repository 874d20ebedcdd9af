/*
 * Records that carry token usage and cost figures, with properties deriving cache-write, input and
 * overall token totals and a dollar amount, plus a generic record for time-bounded result lists.
 */
using System.Text.Json.Serialization;

namespace SabioAPI.RalbeTia.Consumo;

public sealed record UsoAnthropic(
    string ApiKeyId,
    string WorkspaceId,
    string Model,
    long UncachedInputTokens,
    UsoAnthropic.EscrituraCache CacheCreation,
    long CacheReadInputTokens,
    long OutputTokens)
{
    /// <summary>
    /// A null CacheCreation counts as zero cache-write tokens instead of throwing.
    /// </summary>
    public long Escritura => (CacheCreation?.Ephemeral5mInputTokens ?? 0) + (CacheCreation?.Ephemeral1hInputTokens ?? 0);
    /// <summary>
    /// For example, 10 uncached, 5 written and 20 read tokens give 35.
    /// </summary>
    public long Entrada => UncachedInputTokens + Escritura + CacheReadInputTokens;
    public long Total => Entrada + OutputTokens;

    public sealed record EscrituraCache(
        [property: JsonPropertyName("ephemeral_5m_input_tokens")] long Ephemeral5mInputTokens,
        [property: JsonPropertyName("ephemeral_1h_input_tokens")] long Ephemeral1hInputTokens);
}

/// <summary>
/// Usd is 0 when Amount is null or cannot be parsed.
/// </summary>
public sealed record CostoAnthropic(string Amount, string Currency, string WorkspaceId)
{
    // La API informa este costo en centavos fraccionarios (99.1359 == US$ 0,991359).
    public decimal Usd => decimal.TryParse(Amount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var centavos)
        ? centavos / 100m
        : 0m;
}

public sealed record Tramo<T>(DateTime StartingAt, DateTime EndingAt, List<T> Results);
