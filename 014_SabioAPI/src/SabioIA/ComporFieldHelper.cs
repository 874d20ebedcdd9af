using System.Globalization;

namespace SabioAPI.SabioIA;

/// <summary>
/// Lectura y fusión del campo Compor: pares clave=valor.
/// </summary>
public static class ComporFieldHelper
{
    /// <summary>Clave=valor separados por <c>;</c>. Trim en claves y valores.</summary>
    public static Dictionary<string, string> Parse(string? compor)
    {
        // Keys are compared ignoring case, so "A=1;a=2" gives one entry with the value 2.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(compor))
            return d;

        foreach (var pair in compor.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // Skips pairs with no '=' and pairs that start with '=', since those have no key.
            if (eq <= 0)
                continue;

            string key = pair[..eq].Trim();
            // "k=" gives an empty value, not a skipped pair.
            string val = eq >= pair.Length - 1 ? "" : pair[(eq + 1)..].Trim();

            if (string.IsNullOrEmpty(key))
                continue;

            d[key] = val;
        }

        return d;
    }

    /// <summary>
    /// Aplica actualizaciones parciales: claves en <paramref name="updatesFlat"/> reemplazan o insertan;
    /// si <paramref name="removeOnEmptyValue"/> es true, valor vacío (clave=) quita la clave.
    /// </summary>
    public static string Merge(string? existing, string updatesFlat, bool removeOnEmptyValue = false)
    {
        var d = Parse(existing);
        // Updates may be separated by ',' or ';', while Parse splits only on ';'.
        foreach (var pair in updatesFlat.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0)
                continue;

            string key = pair[..eq].Trim();
            string val = eq >= pair.Length - 1 ? "" : pair[(eq + 1)..].Trim();

            if (string.IsNullOrEmpty(key))
                continue;

            // Without removeOnEmptyValue, "k=" keeps the key and stores an empty value.
            if (removeOnEmptyValue && string.IsNullOrEmpty(val))
                d.Remove(key);
            else
                d[key] = val;
        }

        return Serialize(d);
    }

    /// <summary>Vuelve a escribir como <c>k1=v1; k2=v2;</c> con claves ordenadas (salida determinista).</summary>
    public static string Serialize(IReadOnlyDictionary<string, string> pairs)
    {
        if (pairs == null || pairs.Count == 0)
            return string.Empty;

        // Example: {b=2, A=1} is written as "A=1; b=2;".
        return string.Join("; ", pairs.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                                      .Select(kv => kv.Key + "=" + kv.Value)) + ";";
    }

    public static short? TryParseShort(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;

        // Returns null for text that is not an integer or is outside the short range, for example
        // "40000".
        return short.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sh) ? sh : null;
    }
}
