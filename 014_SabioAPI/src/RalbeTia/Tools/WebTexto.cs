/*
 * Turns raw HTML into what the agent reads. Leer first takes the title from the untouched HTML and
 * then strips noise blocks. It scans what remains for images, videos and same-host links, and
 * finally hands it to Markdown for the text. Every pattern shares one set of options and a
 * two-second timeout, and every address passes through Absoluta.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Una página HTML como la lee el agente: el título, el texto con Markdown (títulos con #, listas,
/// tablas con |), las imágenes con su texto alternativo, los videos embebidos y los enlaces del
/// mismo sitio, todo con direcciones absolutas.
/// </summary>
internal static class WebTexto
{
    internal sealed record Pagina(string Titulo, string Texto, List<string> Videos,
        List<(string Texto, string Url)> Imagenes, List<(string Texto, string Url)> Enlaces);

    /// <summary>
    /// A match that runs longer than this throws RegexMatchTimeoutException; Leer doesn't catch it.
    /// </summary>
    private static readonly TimeSpan Tope = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Singleline lets . cross line breaks, so tags and blocks spread over many lines still match.
    /// </summary>
    private const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

    private static readonly Regex Titulo = new(@"<title[^>]*>(.*?)</title>", Opciones, Tope);
    private static readonly Regex H1 = new(@"<h1[^>]*>(.*?)</h1>", Opciones, Tope);
    /// <summary>
    /// The backreference ends each block at its own closing tag. The head block is removed too,
    /// which is why the title is read before this runs.
    /// </summary>
    private static readonly Regex Ruido = new(@"<(script|style|noscript|svg|template|head)\b.*?</\1\s*>|<!--.*?-->", Opciones, Tope);
    private static readonly Regex Img = new(@"<img\b[^>]*>", Opciones, Tope);
    private static readonly Regex Ancla = new(@"<a\b([^>]*)>(.*?)</a\s*>", Opciones, Tope);
    private static readonly Regex Video = new(@"<(iframe|video|source|embed)\b[^>]*>", Opciones, Tope);
    /// <summary>
    /// The value may be double-quoted, single-quoted or bare; all three forms fill group v.
    /// </summary>
    private static readonly Regex Atributo = new(@"\b(?<n>[a-z\-:]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", Opciones, Tope);
    private static readonly Regex Encabezado = new(@"<h([1-6])\b[^>]*>", Opciones, Tope);
    private static readonly Regex Etiqueta = new(@"<[^>]+>", Opciones, Tope);
    private static readonly Regex Espacios = new(@"[ \t\f\v\u00A0]+", RegexOptions.CultureInvariant, Tope);
    /// <summary>
    /// Matches three or more line breaks with only blank space between them; Markdown collapses
    /// them into a single empty line.
    /// </summary>
    private static readonly Regex Renglones = new(@"\n\s*\n\s*(\n\s*)+", RegexOptions.CultureInvariant, Tope);

    public static Pagina Leer(string html, Uri direccion)
    {
        html ??= string.Empty;
        var titulo = Limpio(Primero(Titulo, html) ?? Primero(H1, html) ?? direccion.Host);
        var cuerpo = Ruido.Replace(html, " ");

        var imagenes = new List<(string, string)>();
        foreach (Match m in Img.Matches(cuerpo))
        {
            var atributos = Atributos(m.Value);
            // data-src covers images whose address is only in that attribute. An address already
            // seen is skipped.
            var src = atributos.GetValueOrDefault("src") ?? atributos.GetValueOrDefault("data-src");
            if (Absoluta(src, direccion) is { } url && imagenes.All(i => i.Item2 != url))
                imagenes.Add((Limpio(atributos.GetValueOrDefault("alt") ?? string.Empty), url));
        }

        var videos = new List<string>();
        foreach (Match m in Video.Matches(cuerpo))
        {
            var src = Atributos(m.Value).GetValueOrDefault("src");
            if (Absoluta(src, direccion) is not { } url || videos.Contains(url)) continue;
            // video and source tags always count. iframe and embed count only when the address
            // matches one of the listed video hosts or file endings.
            var esVideo = m.Groups[1].Value.ToLowerInvariant() is "video" or "source"
                || Regex.IsMatch(url, @"youtube|youtu\.be|vimeo|\.mp4|\.webm", RegexOptions.IgnoreCase, Tope);
            if (esVideo) videos.Add(url);
        }

        var enlaces = new List<(string, string)>();
        foreach (Match m in Ancla.Matches(cuerpo))
        {
            var href = Atributos(m.Groups[1].Value).GetValueOrDefault("href");
            if (Absoluta(href, direccion) is not { } url) continue;
            var destino = new Uri(url);
            if (!string.Equals(destino.Host, direccion.Host, StringComparison.OrdinalIgnoreCase)) continue;
            // Dropping the fragment makes in-page anchors equal the page itself, so they are
            // skipped, along with repeated targets.
            var sinAncla = destino.GetLeftPart(UriPartial.Query);
            if (sinAncla == direccion.GetLeftPart(UriPartial.Query) || enlaces.Any(e => e.Item2 == sinAncla)) continue;
            enlaces.Add((Limpio(Etiqueta.Replace(m.Groups[2].Value, " ")), sinAncla));
        }

        return new Pagina(titulo, Markdown(cuerpo), videos, imagenes, enlaces);
    }

    /// <summary>El HTML a texto: los bloques en renglones, los títulos con #, las listas con - y las
    /// celdas separadas con |.</summary>
    private static string Markdown(string html)
    {
        // The heading digit sets the number of # marks, so h3 opens with ###. The blank line
        // before it separates the heading from the previous text.
        var texto = Encabezado.Replace(html, m => "\n\n" + new string('#', m.Groups[1].Value[0] - '0') + " ");
        texto = Regex.Replace(texto, @"<li\b[^>]*>", "\n- ", Opciones, Tope);
        texto = Regex.Replace(texto, @"<(td|th)\b[^>]*>", " | ", Opciones, Tope);
        texto = Regex.Replace(texto, @"<br\s*/?>", "\n", Opciones, Tope);
        texto = Regex.Replace(texto, @"</?(p|div|section|article|header|footer|main|nav|aside|ul|ol|table|tr|h[1-6]|blockquote|pre|figure|figcaption|dl|dt|dd)\b[^>]*>", "\n", Opciones, Tope);
        // Entities are decoded only after every tag is gone, so an encoded angle bracket in the
        // text can't become a tag.
        texto = WebUtility.HtmlDecode(Etiqueta.Replace(texto, " "));

        var sb = new StringBuilder();
        foreach (var renglon in texto.Replace("\r", string.Empty).Split('\n'))
        {
            var limpio = Espacios.Replace(renglon, " ").Trim();
            // Each table row starts with the separator of its first cell; removing it makes a row
            // of A and B read A | B.
            if (limpio.StartsWith("| ", StringComparison.Ordinal)) limpio = limpio[2..].Trim();
            sb.Append(limpio).Append('\n');
        }
        return Renglones.Replace(sb.ToString(), "\n\n").Trim();
    }

    private static Dictionary<string, string> Atributos(string etiqueta)
    {
        var atributos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Atributo.Matches(etiqueta))
            atributos.TryAdd(m.Groups["n"].Value, WebUtility.HtmlDecode(m.Groups["v"].Value));
        return atributos;
    }

    private static string? Absoluta(string? valor, Uri direccion)
    {
        // Blank values and data:, javascript: and mailto: addresses are refused. After resolving
        // against the page, only http and https survive, and callers skip a null.
        if (string.IsNullOrWhiteSpace(valor) || valor.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || valor.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || valor.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return null;
        return Uri.TryCreate(direccion, valor.Trim(), out var url) && url.Scheme is "http" or "https" ? url.ToString() : null;
    }

    private static string? Primero(Regex regex, string html)
    {
        var m = regex.Match(html);
        return m.Success ? Etiqueta.Replace(m.Groups[1].Value, " ") : null;
    }

    /// <summary>
    /// Newlines become spaces first, since Espacios leaves them alone. A null reads as empty.
    /// </summary>
    private static string Limpio(string texto) => Espacios.Replace(WebUtility.HtmlDecode(texto ?? string.Empty).Replace('\n', ' '), " ").Trim();
}
