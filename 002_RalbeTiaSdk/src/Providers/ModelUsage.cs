namespace RalbeTia.Sdk.Providers;

/// <summary>
/// Costo, en tokens, de una vuelta o de un pedido entero.
///
/// Además de los tokens de entrada y salida, lleva los leídos del caché y las escrituras de caché; las escrituras
/// hechas a 1 hora se cuentan en <see cref="CacheWrite1hTokens"/>. <see cref="Total"/> suma solo entrada y salida.
/// </summary>
public sealed record ModelUsage(
    int InputTokens,
    int OutputTokens,
    int CachedInputTokens = 0,
    int CacheWriteTokens  = 0,
    int CacheWrite1hTokens = 0)
{
    public static readonly ModelUsage Empty = new(0, 0);

    /// <summary>
    /// Adds field by field with int arithmetic, so very large sums wrap around instead of throwing.
    /// </summary>
    public static ModelUsage operator +(ModelUsage a, ModelUsage b) => new(
        a.InputTokens     + b.InputTokens,
        a.OutputTokens    + b.OutputTokens,
        a.CachedInputTokens + b.CachedInputTokens,
        a.CacheWriteTokens  + b.CacheWriteTokens,
        a.CacheWrite1hTokens + b.CacheWrite1hTokens);

    /// <summary>
    /// Excludes cache fields: 100 input, 20 output and 80 cached gives 120.
    /// </summary>
    public int Total => InputTokens + OutputTokens;
}
