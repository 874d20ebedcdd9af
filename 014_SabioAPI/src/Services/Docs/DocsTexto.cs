using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Docs;

/// <summary>Arreglo de títulos y resúmenes: el dato de verdad lleva acentos y espacios, la dirección en internet no.</summary>
public static partial class DocsTexto
{
    /// <summary>Vuelve un título en letras minúsculas y guiones, sin acentos ni espacios, para usarlo en una dirección: «Factura de venta» queda «factura-de-venta».</summary>
    /// <param name="texto">Lo que se quiere convertir.</param>
    /// <param name="largo">Hasta dónde se recorta, cortando en el último guión si queda lejos del principio.</param>
    /// <returns>La dirección lista para usar.</returns>
    public static string Slug(string texto, int largo = 80)
    {
        var limpio = SinAcentos(texto ?? string.Empty).ToLowerInvariant();
        // Only a–z and 0–9 survive. Letters with no accent decomposition, such as "ß", become
        // hyphens, and runs of them collapse into one.
        var slug = NoAlfanumerico().Replace(limpio, "-").Trim('-');

        if (slug.Length <= largo)
            return slug;

        // The search goes backward from position largo for a hyphen. A hyphen past position 10
        // cuts there; otherwise the slug is cut hard at largo. With largo 20,
        // "manual-de-facturacion-electronica" becomes "manual-de".
        var corte = slug.LastIndexOf('-', largo);
        return (corte > 10 ? slug[..corte] : slug[..largo]).Trim('-');
    }

    /// <summary>Quita los acentos y demás marcas de las letras: «servicios técnicos» queda «servicios tecnicos».</summary>
    /// <param name="texto">El texto.</param>
    /// <returns>El mismo texto sin las marcas.</returns>
    public static string SinAcentos(string texto)
    {
        var descompuesto = texto.Normalize(NormalizationForm.FormD);
        var limpio = new StringBuilder(descompuesto.Length);
        foreach (var letra in descompuesto)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(letra)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                limpio.Append(letra);
        }

        // The text is recomposed so the characters that remain are in their usual composed form.
        return limpio.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>El cuerpo en Markdown pasado a texto corrido, sin bloques de código, imágenes, directivas ni marcas.</summary>
    /// <param name="cuerpo">El Markdown de la entrada.</param>
    /// <param name="largo">Hasta dónde alcanza.</param>
    /// <returns>Texto corrido, corto y en una sola línea.</returns>
    public static string Plano(string cuerpo, int largo = 700)
    {
        if (string.IsNullOrWhiteSpace(cuerpo))
            return string.Empty;

        // Code fences are removed first so their contents are not read as images, links or markup.
        var texto = Valla().Replace(cuerpo, " ");
        // Images go before links because image syntax contains link syntax. Otherwise the alt text
        // would be kept.
        texto = Imagen().Replace(texto, " ");
        // Whole lines that start with two or three colons are dropped, including any text after
        // the directive name.
        texto = Directiva().Replace(texto, " ");
        // Los vínculos se quedan con su letra, que es lo que se lee.
        texto = Vinculo().Replace(texto, "$1");
        texto = Marcas().Replace(texto, " ");
        texto = Espacios().Replace(texto, " ").Trim();

        // When the text is cut, the ellipsis adds one character, so the result can be largo + 1
        // long.
        return texto.Length <= largo ? texto : texto[..largo].TrimEnd() + "…";
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NoAlfanumerico();

    [GeneratedRegex("```[\\s\\S]*?```")]
    private static partial Regex Valla();

    [GeneratedRegex("!\\[[^\\]]*\\]\\([^)]*\\)")]
    private static partial Regex Imagen();

    [GeneratedRegex("^\\s*:{2,3}[a-z-]*(\\[[^\\]]*\\])?.*$", RegexOptions.Multiline)]
    private static partial Regex Directiva();

    [GeneratedRegex("\\[([^\\]]+)\\]\\([^)]*\\)")]
    private static partial Regex Vinculo();

    [GeneratedRegex("[#*_`>|~]+")]
    private static partial Regex Marcas();

    [GeneratedRegex("\\s+")]
    private static partial Regex Espacios();
}
