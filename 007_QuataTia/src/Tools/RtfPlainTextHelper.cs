using System.Linq;
using System.Text.RegularExpressions;

namespace QuataTia.Tools;

/// <summary>
/// Produce texto legible de un texto guardado como RTF.
/// No es un parser RTF general: convierte los saltos de párrafo, línea y tabulación y
/// descarta grupos, palabras de control y llaves.
/// </summary>
public static class RtfPlainTextHelper
{
    private static readonly Regex ParBreak = new(@"\\par\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LineBreak = new(@"\\line\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TabBreak = new(@"\\tab\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ControlWord = new(@"\\[a-z]+-?\d*\s?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BracedGroup = new(@"\{[^{}]*\}", RegexOptions.Compiled);
    private static readonly Regex Braces = new(@"[{}]", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"[ \t]{2,}", RegexOptions.Compiled);

    public static string ToPlainText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var source = value.Trim();
        // Text without the RTF header is returned only trimmed, untouched.
        if (!source.StartsWith(@"{\rtf", StringComparison.OrdinalIgnoreCase)) return source;

        var text = source;
        // Breaks are converted before control words are stripped, otherwise \par, \line and \tab
        // would vanish with them.
        text = ParBreak.Replace(text, "\n");
        text = LineBreak.Replace(text, "\n");
        text = TabBreak.Replace(text, "\t");
        // Each pass removes only innermost groups, so eight passes unwrap nesting up to eight
        // levels; anything deeper leaves stray text. The outer {\rtf group is unwrapped first so
        // its body text is kept.
        text = text.Substring(1);
        if (text.EndsWith("}")) text = text.Substring(0, text.Length - 1);
        for (var i = 0; i < 8; i++) text = BracedGroup.Replace(text, string.Empty);
        text = ControlWord.Replace(text, string.Empty);
        text = Braces.Replace(text, string.Empty);
        // Runs after control-word removal; the hex digits following \' are kept as text.
        text = text.Replace(@"\'", "'");
        text = Spaces.Replace(text, " ");

        var lines = text.Split('\n').Select(l => l.TrimEnd()).ToArray();
        return string.Join(Environment.NewLine, lines).Trim();
    }
}
