using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.RalbeTia.WhatsApp;

/// <summary>
/// Traduce Markdown al formato de WhatsApp y lo parte para que entre por mensaje. El agente escribe en
/// Markdown —tablas, títulos, enlaces— y WhatsApp solo conoce negrilla, cursiva y poco más; las tablas
/// llegarían crudas con sus <c>|</c> y sus <c>---</c>.
/// </summary>
public static partial class SelrovikWhatsAppTexto
{
    /// <summary>Límite de Meta por mensaje de texto, con margen.</summary>
    private const int MaxPorMensaje = 3500;

    /// <summary>
    /// Traduce el Markdown del agente al que entiende WhatsApp. El orden importa: primero se quita lo que
    /// no se dibuja —las figuras de <c>sabio-view</c>— y luego se traducen las marcas.
    /// </summary>
    public static string DeMarkdown(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        // Las figuras no se dibujan en WhatsApp: se quitan enteras
        var texto = BloqueSabioView().Replace(markdown.Replace("\r\n", "\n"), string.Empty);

        // 1) Tablas: <c>| a | b |</c> → <c>a · b</c>, saltando el separador <c>|---|---|</c>.
        var sb = new StringBuilder();
        foreach (var lineaCruda in texto.Split('\n'))
        {
            var linea = lineaCruda.TrimEnd();
            // A line counts as a table row only when it starts with a pipe; a pipe in the middle
            // of prose is left alone.
            if (linea.TrimStart().StartsWith('|'))
            {
                if (SeparadorTabla().IsMatch(linea))
                {
                    continue;
                }

                // Empty cells are dropped, so "| a || b |" becomes "a · b" with no gap between
                // them.
                linea = string.Join(" · ", linea.Trim().Trim('|').Split('|').Select(c => c.Trim()).Where(c => c.Length > 0));
            }
            else
            {
                // 2) Títulos → negrita. WhatsApp no tiene encabezados; el paso 5 la deja en su marca.
                var titulo = Titulo().Match(linea);
                if (titulo.Success)
                {
                    // The title is emitted as double asterisks on purpose, so step 5 turns it into
                    // the single-asterisk bold like any other bold.
                    linea = "**" + titulo.Groups[1].Value.Trim() + "**";
                }
                else if (linea.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    // 3) La valla de código pierde su lenguaje: WhatsApp solo entiende las comillas a secas
                    //    y muestra el contenido en monoespaciada.
                    linea = "```";
                }
            }

            sb.Append(linea).Append('\n');
        }

        var s = sb.ToString();

        // 4) Enlaces: <c>[texto](url)</c> → <c>texto: url</c>, salvo que el texto ya sea la URL
        s = Link().Replace(s, m => m.Groups[1].Value == m.Groups[2].Value ? m.Groups[2].Value : $"{m.Groups[1].Value}: {m.Groups[2].Value}");

        // 5) Marcas: <c>**x**</c> → <c>*x*</c>, <c>~~x~~</c> → <c>~x~</c>
        s = Negrita().Replace(s, "*$1*");
        // Bold runs before bullets. A line starting with "**" does not match the bullet pattern,
        // which needs whitespace right after the asterisk.
        s = Tachado().Replace(s, "~$1~");

        // 6) Viñetas <c>-</c>/<c>*</c> al inicio de línea → <c>•</c>
        s = Vineta().Replace(s, "• ");

        // 7) Las líneas vacías que quedaron donde estaban las figuras se colapsan
        s = LineasVacias().Replace(s, "\n\n");

        // An input that is empty or only whitespace returns the empty string before any step runs.
        return s.Trim();
    }

    /// <summary>
    /// Reparte por líneas, no por caracteres, para no cortar a mitad de una tabla o un código. Una
    /// línea única más larga que el límite se corta igual: es mejor partirla que no enviarla.
    /// </summary>
    public static IReadOnlyList<string> Partir(string texto)
    {
        // Texts of 3500 characters or fewer go out whole and untrimmed; longer ones are rebuilt
        // line by line, and every part is trimmed.
        if (texto.Length <= MaxPorMensaje)
        {
            return [texto];
        }

        var partes = new List<string>();
        var actual = new StringBuilder();

        void Cerrar()
        {
            // Blank parts made only of newlines are dropped, so the result never holds an empty
            // message.
            var parte = actual.ToString().Trim();
            if (parte.Length > 0)
            {
                partes.Add(parte);
            }

            actual.Clear();
        }

        foreach (var bloque in texto.Split('\n'))
        {
            var resto = bloque;
            // A single line longer than the limit is cut into raw 3500-character slices, each sent
            // as its own part. A 7200-character line gives 3500, 3500 and a remaining 200 that
            // keeps filling the next part.
            while (resto.Length > MaxPorMensaje)
            {
                // Whatever was gathered before the oversized line is closed first, so the parts
                // stay in their original order.
                Cerrar();
                partes.Add(resto[..MaxPorMensaje]);
                resto = resto[MaxPorMensaje..];
            }

            // The +1 accounts for the newline appended after each line; without it a part could
            // end one character over the limit.
            if (actual.Length + resto.Length + 1 > MaxPorMensaje)
            {
                Cerrar();
            }

            actual.Append(resto).Append('\n');
        }

        Cerrar();
        return partes;
    }

    /// <summary>Las figuras no se dibujan por WhatsApp: van fuera.</summary>
    [GeneratedRegex(@"```(?:sabio-(?:view|html)|mermaid)[\s\S]*?```", RegexOptions.IgnoreCase)]
    private static partial Regex BloqueSabioView();

    /// <summary>
    /// This matches separator rows with or without outer pipes and with alignment colons, such as
    /// "|:--|--:|". Each cell needs at least two dashes.
    /// </summary>
    [GeneratedRegex(@"^\s*\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?\s*$")]
    private static partial Regex SeparadorTabla();

    [GeneratedRegex(@"^\s{0,3}#{1,6}\s+(.+)$")]
    private static partial Regex Titulo();

    /// <summary>
    /// Only http and https links are rewritten; other link forms keep their Markdown.
    /// </summary>
    [GeneratedRegex(@"\[([^\]]+)\]\((https?://[^)\s]+)\)")]
    private static partial Regex Link();

    [GeneratedRegex(@"\*\*(.+?)\*\*")]
    private static partial Regex Negrita();

    [GeneratedRegex(@"~~(.+?)~~")]
    private static partial Regex Tachado();

    [GeneratedRegex(@"(?m)^\s{0,3}[-*]\s+")]
    private static partial Regex Vineta();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex LineasVacias();
}
