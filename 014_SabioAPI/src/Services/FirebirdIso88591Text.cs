namespace SabioAPI.Services;

using System.Text;

/// <summary>
/// Adapta texto a ISO-8859-1 antes de grabarlo en Firebird: reemplaza comillas tipográficas, guiones
/// largos, puntos suspensivos y espacios duros por sus equivalentes simples, y cambia por <c>?</c> todo
/// carácter que ese conjunto no puede representar.
/// </summary>
public static class FirebirdIso88591Text
{
    /// <summary>
    /// Unrepresentable characters become "?" in both directions, so a round trip through this
    /// encoding never throws.
    /// </summary>
    private static readonly Encoding Iso88591Relaxed = Encoding.GetEncoding(
        "ISO-8859-1",
        new EncoderReplacementFallback("?"),
        new DecoderReplacementFallback("?"));

    /// <summary>
    /// Returns "" for null or empty input, so callers never get null back.
    /// </summary>
    public static string Sanear(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        var constructor = new StringBuilder(text.Length);
        foreach (var caracter in text)
        {
            // Typographic characters are mapped to plain ASCII before encoding so that they keep
            // their meaning instead of turning into "?". An ellipsis becomes a single ".".
            constructor.Append(caracter switch
            {
                '\u201C' or '\u201D' => '"',
                '\u2018' or '\u2019' => '\'',
                '\u2013' or '\u2014' => '-',
                '\u2026' => '.',
                '\u00A0' => ' ',
                _ => caracter,
            });
        }

        var reemplazado = constructor.ToString();
        // This encode/decode round trip is what turns each character outside ISO-8859-1 into "?".
        return Iso88591Relaxed.GetString(Iso88591Relaxed.GetBytes(reemplazado));
    }

    /// <summary>
    /// Devuelve el texto saneado y, solo si el saneado lo cambió, el texto original.
    /// </summary>
    public static (string, string?) SepararSidecar(string text)
    {
        if (string.IsNullOrEmpty(text)) return ("", null);

        // The original comes back only when sanitizing altered it, so an unchanged text never
        // carries a duplicate copy.
        var saneado = Sanear(text);
        if (!string.Equals(saneado, text, StringComparison.Ordinal))
            return (saneado, text);
        return (saneado, null);
    }
}
