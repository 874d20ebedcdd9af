
/*
 * Holds parsed parameters in two case-insensitive maps, each with its own list, plus a flag only
 * this assembly can set.
 */
namespace SabioAPI.SabioIA.Services;

public sealed class ParsedParame
{
    /// <summary>
    /// Keys that differ only in case, such as "Id" and "ID", share one entry.
    /// </summary>
    public Dictionary<string, string> UseCaseParams { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> ComponentParams { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<string> UseCaseOrder { get; } = new();
    public List<string> ComponentOrder { get; } = new();
    public bool HadSectionSeparator { get; internal set; }
}
