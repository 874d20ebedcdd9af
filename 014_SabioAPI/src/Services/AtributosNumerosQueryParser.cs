/*
 * Turns a typed list of attribute numbers to exclude into a sorted, duplicate-free list, and that
 * list into a cache-key suffix so equal sets give equal keys.
 */
using System.Globalization;

namespace SabioAPI.Services;

/// <summary>
/// Interpretación de números de atributo a excluir en caché/SQL (<c>...Excluir</c> en usecase o en checkbox web).
/// </summary>
public static class AtributosNumerosQueryParser
{
    public static IReadOnlyList<int>? ParseExcluir(string? excluir)
    {
        if (string.IsNullOrWhiteSpace(excluir))
            return null;

        var set = new HashSet<int>();
        // Example: "5; 3,x,5" splits on ';' or ',' with trimming, skips the non-integer "x" and
        // yields [3, 5]; input with no valid integer returns null.
        foreach (var part in excluir.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                set.Add(n);
        }

        return set.Count > 0 ? set.OrderBy(x => x).ToList() : null;
    }

    public static string ToCacheSuffix(IReadOnlyList<int>? ordenadosDistinct)
    {
        if (ordenadosDistinct is not { Count: > 0 })
            return string.Empty;
        // [3, 5] becomes ":3,5"; null or empty gives an empty suffix.
        return ":" + string.Join(',', ordenadosDistinct);
    }
}
