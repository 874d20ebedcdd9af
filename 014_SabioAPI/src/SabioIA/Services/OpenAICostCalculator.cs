namespace SabioAPI.SabioIA.Services;

// Calcula el COSTO MONETARIO de una llamada a OpenAI a partir de los tokens que la API devuelve en el campo
// `usage` de la respuesta de Chat Completions.
//
// Los precios (USD por millón de tokens) viven en código. FindRate busca primero el modelo exacto y, si no
// está, el prefijo más largo de la tabla, para tolerar variantes dated (p.ej. "gpt-5-mini-2025-08-07").
public static class OpenAICostCalculator
{
    /// <summary>
    /// Cost = tokens × USD per million / 1,000,000 for each direction. For example, gpt-4o with
    /// 1000 input and 500 output tokens is 0.0025 + 0.005 = 0.0075 USD. A null or empty model
    /// returns 0.
    /// </summary>
    public static decimal CalculateCost(string model, int inputTokens, int outputTokens)
    {
        if (string.IsNullOrEmpty(model))
            return 0m;

        var (inRate, outRate) = FindRate(model);
        return (inputTokens * inRate) / 1_000_000m + (outputTokens * outRate) / 1_000_000m;
    }

    public static string FormatUsageLog(string model, int inputTokens, int outputTokens)
    {
        var cost = CalculateCost(model, inputTokens, outputTokens);
        // Six decimals, because a single call usually costs fractions of a cent.
        return $"modelo={model ?? "?"}, input={inputTokens} tokens, output={outputTokens} tokens, costo≈${cost:F6} USD";
    }

    private static (decimal inPerM, decimal outPerM) FindRate(string model)
    {
        if (Pricing.TryGetValue(model, out var exact))
            return exact;

        // Match por prefijo para tolerar variantes dated ("gpt-5-mini-2025-...") o sufijos;
        // gana el prefijo más largo para no confundir "gpt-5-mini" con "gpt-5".
        (decimal inPerM, decimal outPerM)? best = null;
        int bestLength = -1;
        foreach (var (key, rate) in Pricing)
        {
            // Comparison is case-insensitive, as is the dictionary. A longer key wins, so
            // "gpt-4o-mini-x" is priced as gpt-4o-mini and not gpt-4o.
            if (key.Length > bestLength && model.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                best = rate;
                bestLength = key.Length;
            }
        }

        if (best is { } found)
            return found;

        // Default conservador (precio de gpt-4o) para modelos raros/no mapeados.
        return (2.50m, 10.00m);
    }

    /// <summary>
    /// Keys are matched by prefix. A new key that prefixes another model's name changes that
    /// model's price unless a longer key exists.
    /// </summary>
    private static readonly Dictionary<string, (decimal inPerM, decimal outPerM)> Pricing =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["gpt-5.5"] = (5.00m, 30.00m),
            ["gpt-5.4"] = (2.50m, 15.00m),
            ["gpt-5.4-mini"] = (0.75m, 4.50m),
            ["gpt-5.4-nano"] = (0.20m, 1.25m),
            ["gpt-5"] = (2.50m, 20.00m),
            ["gpt-5-mini"] = (0.45m, 3.60m),
            ["gpt-5-nano"] = (0.05m, 0.40m),
            ["gpt-4.1"] = (2.00m, 8.00m),
            ["gpt-4.1-mini"] = (0.40m, 1.60m),
            ["gpt-4.1-nano"] = (0.10m, 0.40m),
            ["gpt-4o"] = (2.50m, 10.00m),
            ["gpt-4o-mini"] = (0.15m, 0.60m),
            ["o3"] = (2.00m, 8.00m),
            ["o3-mini"] = (1.10m, 4.40m),
            ["o4-mini"] = (1.10m, 4.40m),
            ["o1"] = (15.00m, 60.00m),
        };
}
