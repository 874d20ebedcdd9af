using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Svg.Skia;
using SkiaSharp;

namespace SabioAPI.RalbeTia.Documentos
{
    /// <summary>SVG de trabajo para logos/membretes.
    /// Un <c>&lt;text&gt;</c> renderiza con la letra que haya en el servidor, así
    /// que acá se sanea el SVG (XXE, DTD, scripts, eventos, referencias de afuera)
    /// y se convierte el texto a <c>&lt;path&gt;</c> con la letra instalada.
    /// También se dibuja el SVG a PNG y se arma la vista previa.</summary>
    public static class SvgDibujo
    {
        public const int MaxCaracteres = 2_000_000;

        private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
        private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Regex Numero =
            new(@"-?\d*\.?\d+(?:e-?\d+)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Familias genéricas y conocidas, con sus equivalentes métricos
        /// en Windows y Linux, en orden de preferencia.</summary>
        private static readonly Dictionary<string, string[]> Equivalentes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["serif"] = ["Times New Roman", "Liberation Serif", "Tinos", "DejaVu Serif", "Noto Serif", "FreeSerif"],
            ["sans-serif"] = ["Arial", "Helvetica", "Liberation Sans", "Arimo", "DejaVu Sans", "Noto Sans", "FreeSans"],
            ["monospace"] = ["Courier New", "Liberation Mono", "Cousine", "DejaVu Sans Mono", "Noto Sans Mono", "FreeMono"],
            ["Times New Roman"] = ["Times New Roman", "Liberation Serif", "Tinos", "Times"],
            ["Times"] = ["Times", "Times New Roman", "Liberation Serif", "Tinos"],
            ["Arial"] = ["Arial", "Liberation Sans", "Arimo", "Helvetica"],
            ["Helvetica"] = ["Helvetica", "Arial", "Liberation Sans", "Arimo"],
            ["Courier New"] = ["Courier New", "Liberation Mono", "Cousine"],
        };

        /// <summary>Atributos y propiedades que sólo tienen sentido en un texto:
        /// no pasan al <c>&lt;path&gt;</c>.</summary>
        private static readonly HashSet<string> AtributosDeTexto = new(StringComparer.OrdinalIgnoreCase)
        {
            "x", "y", "dx", "dy", "rotate", "font-family", "font-size", "font-weight", "font-style",
            "font-stretch", "font-variant", "letter-spacing", "word-spacing", "text-anchor", "textLength",
            "lengthAdjust", "dominant-baseline", "alignment-baseline", "text-rendering", "white-space",
        };

        /// <summary>Resultado de <see cref="Preparar"/>: el SVG listo (o null y el
        /// error), el tamaño del viewBox y los avisos.</summary>
        public sealed record Preparado(string? Svg, float Ancho, float Alto, IReadOnlyList<string> Avisos, string? Error);

        #region Preparar
        /// <summary>Listo para guardar: sin scripts/XXE, texto ya dibujado como
        /// curvas, en las coordenadas del viewBox original.
        /// Los avisos van aparte para que quien carga sepa qué letras faltan.</summary>
        public static Preparado Preparar(string svg)
        {
            Preparado Fallo(string error) =>
                new(null, 0, 0, Array.Empty<string>(), error);
            if (string.IsNullOrWhiteSpace(svg)) return Fallo("Vino vacío el SVG.");
            if (svg.Length > MaxCaracteres)
                return Fallo($"El SVG pasa los {MaxCaracteres:N0} caracteres: " +
                             $"simplificá los contornos.");

            XDocument documento;
            try
            {
                // Prohibiting DTDs makes any DOCTYPE throw an XmlException, so entity expansion
                // and external entities never run. Such input comes back as "not valid XML". With
                // a null resolver, nothing outside the string is ever fetched.
                using var reader = XmlReader.Create(new StringReader(svg),
                    new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                documento = XDocument.Load(reader);
            }
            catch (XmlException ex)
            {
                return Fallo($"El SVG no es XML válido (renglón {ex.LineNumber}, " +
                             $"columna {ex.LinePosition}): {ex.Message}");
            }
            var raiz = documento.Root;
            if (raiz == null || raiz.Name != Svg + "svg")
                return Fallo("La raíz tiene que ser <svg xmlns=\"http://www.w3.org/2000/svg\" …>.");
            if (!TryViewBox(raiz, out var ancho, out var alto))
                return Fallo("Falta el viewBox en la raíz (viewBox=\"0 0 ancho alto\"): " +
                             "sin él no se puede achicar ni agrandar.");
            var inseguro = Inseguro(raiz);
            if (inseguro != null) return Fallo(inseguro);

            var avisos = new List<string>();
            // ToList takes a snapshot first, because Remove and ReplaceWith change the tree while
            // the loop runs.
            foreach (var texto in raiz.Descendants(Svg + "text").ToList())
            {
                // texto.Value joins the text of all child elements, so a tspan's own x, y or style
                // would be lost. Such input is rejected rather than flattened.
                if (texto.Elements().Any())
                    return Fallo("Un <text> trae <tspan> u otros elementos adentro: " +
                                 "usá un <text> por renglón, con su x e y.");
                var (camino, aviso) = ACurvas(texto);
                // el mismo aviso de letra faltante se agrega una sola vez
                if (aviso != null && !avisos.Contains(aviso)) avisos.Add(aviso);
                // A text holding only whitespace produces no path and is dropped from the output.
                if (camino == null) texto.Remove();
                else texto.ReplaceWith(camino);
            }
            // raiz.ToString leaves out the XML declaration. The full document is written only when
            // the input had one, so the output keeps the input's form.
            var svgFinal = documento.Declaration == null
                ? raiz.ToString(SaveOptions.DisableFormatting)
                : documento.ToString(SaveOptions.DisableFormatting);
            return new Preparado(svgFinal, ancho, alto, avisos, null);
        }

        /// <summary>Nada de scripts, eventos ni referencias a archivos de afuera.</summary>
        private static string? Inseguro(XElement raiz)
        {
            foreach (var nodo in raiz.DescendantsAndSelf())
            {
                var nombre = nodo.Name.LocalName;
                if (nombre == "script" || nombre == "foreignObject" || nombre == "iframe")
                    return "El SVG trae <" + nombre + ">: no va en un logo.";
                // una animación no puede cambiar un href (xlink:href o href)
                if ((nombre == "set" || nombre.StartsWith("animate", StringComparison.Ordinal)) &&
                    (nodo.Attribute("attributeName")?.Value ?? "").Split(':').Last().Trim()
                        .Equals("href", StringComparison.OrdinalIgnoreCase))
                    return "El SVG trae <" + nombre + "> que cambia un href: no va en un logo.";
                foreach (var atributo in nodo.Attributes())
                {
                    // Every attribute whose local name starts with "on" is rejected, in any
                    // namespace and in any letter case.
                    if (atributo.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                        return "El SVG trae el atributo " + atributo.Name.LocalName +
                               ": sacalo, un logo no tiene eventos.";
                    // xlink:href o href a algo que no sea adentro del archivo
                    if (atributo.Name.LocalName == "href" &&
                        (atributo.Name.Namespace == XLink || atributo.Name.Namespace == XNamespace.None) &&
                        !atributo.Value.StartsWith('#') && !atributo.Value.StartsWith("data:image/",
                            StringComparison.OrdinalIgnoreCase))
                        return "El SVG apunta a algo de afuera (" + atributo.Value + "): todo tiene " +
                               "que estar adentro del archivo.";
                }
            }
            return null;
        }

        /// <summary>Ancho y alto del viewBox de la raíz; false si no tiene cuatro
        /// números o el ancho o el alto no son positivos.</summary>
        private static bool TryViewBox(XElement raiz, out float ancho, out float alto)
        {
            ancho = alto = 0;
            // The regex pulls out the numbers alone, so commas and spaces both work as separators.
            // For "0 0 200 80", ancho is 200 and alto is 80. min-x and min-y are not used for the
            // size.
            var vb = Numero.Matches(raiz.Attribute("viewBox")?.Value ?? "")
                          .Select(m => float.Parse(m.Value, Inv)).ToList();
            if (vb.Count != 4 || vb[2] <= 0 || vb[3] <= 0) return false;
            ancho = vb[2];
            alto = vb[3];
            return true;
        }
        #endregion Preparar

        #region Texto a curvas
        /// <summary>Convierte un <c>&lt;text&gt;</c> en un <c>&lt;path&gt;</c> con la
        /// letra del servidor. Devuelve además el aviso si hubo que usar otra letra.</summary>
        private static (XElement?, string?) ACurvas(XElement texto)
        {
            // Runs of whitespace collapse to one space, as SVG does by default. Leading and
            // trailing space is dropped before anything is measured.
            string esteTexto = Regex.Replace(texto.Value, @"\s+", " ").Trim();
            if (esteTexto.Length == 0) return (null, null);
            // Units are ignored: "12pt" and "12px" both give 12. With no font-size anywhere up the
            // tree, 16 is used.
            float tamaño = Medida(Propiedad(texto, "font-size")) ?? 16;
            string? estaLetra = Propiedad(texto, "font-family");
            string? peso = Propiedad(texto, "font-weight");
            // "bold", "bolder" or a numeric weight of 600 or more count as bold. "lighter" and any
            // other value count as normal.
            bool negrita = peso is { } f &&
                (f.Equals("bold", StringComparison.OrdinalIgnoreCase) ||
                 f.Equals("bolder", StringComparison.OrdinalIgnoreCase) ||
                  int.TryParse(f, out var numeroDePeso) && numeroDePeso >= 600);
            string? estiloDeLetra = Propiedad(texto, "font-style");
            // This comparison is case-sensitive, so "Italic" stays upright.
            bool cursiva = estiloDeLetra == "italic" || estiloDeLetra == "oblique";
            var (tipoDeLetra, aviso) = Letra(
                estaLetra ?? "sans-serif", negrita, cursiva);
            using var fuente = new SKFont(tipoDeLetra, tamaño, 1, 0);
            // Si la letra instalada no trae la variante negrita o cursiva, se simula.
            if (negrita && tipoDeLetra.FontWeight < 600) fuente.Embolden = true;
            if (cursiva && tipoDeLetra.FontSlant == SKFontStyleSlant.Upright) fuente.SkewX = -0.22f;

            var glifos = new ushort[fuente.CountGlyphs(esteTexto)];
            fuente.GetGlyphs(esteTexto, glifos);
            var anchos = new float[glifos.Length];
            fuente.GetGlyphWidths(glifos, anchos, Span<SKRect>.Empty);
            float anchoSinEspaciado = anchos.Sum();
            var espaciado = Medida(Propiedad(texto, "letter-spacing")) ?? 0f;
            // textLength manda: el espaciado se ajusta para llegar a ese ancho.
            if (Medida(texto.Attribute("textLength")?.Value) is { } anchoDeseado && glifos.Length > 1)
                espaciado = (anchoDeseado - anchoSinEspaciado) / (glifos.Length - 1);
            // Math.Max keeps an empty glyph run from giving a negative gap count.
            float anchoCompleto = anchoSinEspaciado +
                                  espaciado * Math.Max(0, glifos.Length - 1);
            // Only the first number of x and y is used, so per-glyph position lists place the
            // whole line at the first value.
            var posicionX = PrimerNumero(texto.Attribute("x")?.Value);
            var posicionY = PrimerNumero(texto.Attribute("y")?.Value);
            // text-anchor: x marca el inicio, el centro o el final del renglón.
            posicionX -= (Propiedad(texto, "text-anchor") ?? "") switch
            {
                "middle" => anchoCompleto / 2,
                "end" => anchoCompleto,
                _ => 0f,
            };
            // y es la línea base; dominant-baseline la corre según la altura de las mayúsculas.
            var línea = Propiedad(texto, "dominant-baseline");
            // The shift uses the font's cap height: half for central or middle, all of it for
            // hanging. Other values keep y as the baseline.
            if (línea is "central" or "middle")
                posicionY += fuente.Metrics.CapHeight / 2;
            else if (línea is "hanging" or "text-before-edge")
                posicionY += fuente.Metrics.CapHeight;

            using var forma = new SKPath();
            float posiciónProgresiva = posicionX;
            for (int i = 0; i < glifos.Length; i++)
            {
                // A glyph with no outline, such as a space, returns null. Its advance is still
                // added, so the glyphs after it keep their place.
                using var glifo = fuente.GetGlyphPath(glifos[i]);
                if (glifo != null) forma.AddPath(glifo, posiciónProgresiva, posicionY);
                posiciónProgresiva += anchos[i] + espaciado;
            }
            #region Atributos del texto al camino
            var camino = new XElement(Svg + "path", new XAttribute("d", forma.ToSvgPathData()));
            foreach (var atributo in texto.Attributes())
                if (!AtributosDeTexto.Contains(atributo.Name.LocalName) && !atributo.IsNamespaceDeclaration)
                {
                    // Style entries without a colon, or naming a text property, are dropped. When
                    // nothing is left, no style attribute is written.
                    if (atributo.Name.LocalName == "style")
                    {
                        // Del style pasan sólo las propiedades que no son de texto.
                        var estilo = string.Join(";",
                            atributo.Value.Split(';').Where(p => p.Contains(':') &&
                                !AtributosDeTexto.Contains(p.Split(':')[0].Trim())));
                        if (estilo.Length > 0)
                            camino.Add(new XAttribute("style", estilo));
                    }
                    else
                        camino.Add(new XAttribute(atributo.Name, atributo.Value));
                }
            return (camino, aviso);
            #endregion
        }

        /// <summary>Elige una letra del servidor para el texto: la pedida o su
        /// equivalente métrica (Windows y Linux traen nombres distintos y medidas
        /// cercanas), después una genérica sans-serif y por último la letra por
        /// defecto. El aviso va en el segundo elemento sólo cuando no se encontró
        /// ninguna de las pedidas.</summary>
        private static (SKTypeface Tipo, string? Aviso) Letra(string familias, bool negrita, bool cursiva)
        {
            var estilo = new SKFontStyle(negrita ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, cursiva ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var lista = familias.Split(',')
                .Select(f => f.Trim().Trim('"', '\''))
                .Where(f => f.Length > 0).ToList();
            foreach (var nombre in lista)
                foreach (var candidato in Equivalentes.TryGetValue(nombre, out var equivalentes)
                    ? equivalentes : [nombre])
                {
                    var tipo = SKFontManager.Default.MatchFamily(candidato, estilo);
                    // MatchFamily may return a substitute family. Only an exact name match counts,
                    // so the search can move on to the next equivalent.
                    if (tipo != null && string.Equals(tipo.FamilyName, candidato, StringComparison.OrdinalIgnoreCase))
                        return (tipo, null);
                    tipo?.Dispose();  // el administrador devolvió otra familia: no sirve
                }
            // When none of the requested families or their equivalents is installed, the
            // sans-serif list is tried and the result carries a warning.
            foreach (var generica in Equivalentes["sans-serif"])
            {
                var tipo = SKFontManager.Default.MatchFamily(generica, estilo);
                if (tipo != null && string.Equals(tipo.FamilyName, generica, StringComparison.OrdinalIgnoreCase))
                    return (tipo, $"Ninguna de «{familias}» está en el servidor: se usó {generica}. " +
                                  $"Elegí serif, sans-serif o monospace.");
                tipo?.Dispose();
            }
            // The last resort always returns a typeface, so ACurvas never gets null.
            return (SKTypeface.Default, "Ninguna de «" + familias + "» está en el servidor: se usó " +
                                        "la letra por defecto.");
        }

        /// <summary>Valor de una propiedad de presentación: atributo o style del
        /// elemento, y si no está, de sus ancestros.</summary>
        private static string? Propiedad(XElement elemento, string nombre)
        {
            // The search walks from the element up through its ancestors. On each node, the
            // attribute is checked before the style declaration, and the nearest node that has
            // either wins.
            for (XElement? nodo = elemento; nodo != null; nodo = nodo.Parent)
            {
                var atributo = nodo.Attribute(nombre)?.Value;
                if (atributo is { Length: > 0 }) return atributo.Trim();
                var estilo = nodo.Attribute("style")?.Value;
                if (estilo is { Length: > 0 })
                    foreach (var par in estilo.Split(';'))
                    {
                        var kv = par.Split(':', 2);
                        if (kv.Length == 2 && kv[0].Trim().Equals(nombre, StringComparison.OrdinalIgnoreCase))
                            return kv[1].Trim();
                    }
            }
            return null;
        }

        /// <summary>Primer número de un valor de medida: <c>16</c>, <c>12pt</c>,
        /// <c>3.5px</c>; null si no hay ninguno.</summary>
        private static float? Medida(string? valor) {
            // Only the first number in the value is read. A value with no digits gives null, so
            // the caller's default applies.
            if (valor != null && Numero.Match(valor) is { Success: true } m)
                return float.Parse(m.Value, Inv);
            return null;
        }
        private static float PrimerNumero(string? valor) => Medida(valor) ?? 0;
        #endregion

        #region Render
        /// <summary>El SVG dibujado en un bitmap del ancho y alto pedidos,
        /// centrado y escalado para entrar dentro del margen.</summary>
        public static SKBitmap Dibujar(string svg, int ancho, int alto, SKColor? fondo, float margen = 0)
        {
            using var skSvg = new SKSvg();
            skSvg.FromSvg(svg);
            var picture = skSvg.Picture ?? throw new InvalidOperationException("el SVG no se pudo dibujar");
            var recorte = picture.CullRect;
            var bitmap = new SKBitmap(ancho, alto, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var lienzo = new SKCanvas(bitmap);
            lienzo.Clear(fondo ?? SKColors.Transparent);
            var area = new SKRect(margen, margen, ancho - margen, alto - margen);
            // A single scale keeps the aspect ratio. For example, an area of 1000×500 and a
            // picture of 200×80 give min(5, 6.25) = 5.
            var escala = Math.Min(area.Width / recorte.Width, area.Height / recorte.Height);
            // The order matters: first centre the scaled size in the area, then scale, then move
            // the picture's own origin to zero. This way a CullRect that does not start at 0,0
            // still lands centred.
            lienzo.Translate(area.MidX - recorte.Width * escala / 2,
                             area.MidY - recorte.Height * escala / 2);
            lienzo.Scale(escala);
            lienzo.Translate(-recorte.Left, -recorte.Top);
            lienzo.DrawPicture(picture);
            return bitmap;
        }

        /// <summary>El bitmap codificado como PNG.</summary>
        public static byte[] Png(SKBitmap bitmap)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        /// <summary>El archivo original como bitmap: un SVG se prepara y se dibuja
        /// con 1200 px en su lado mayor; lo demás se decodifica como imagen.
        /// Null si no se pudo.</summary>
        public static SKBitmap? Original(byte[] datos, string mime, string nombre)
        {
            // The file counts as SVG by its MIME type or by its extension. Anything else goes to
            // the raster decoder.
            if (mime.Contains("svg", StringComparison.OrdinalIgnoreCase) ||
                nombre.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var preparado = Preparar(Encoding.UTF8.GetString(datos));
                // Null means Preparar rejected the file. Its error is not passed on from here.
                if (preparado.Svg == null) return null;
                // The longer side becomes 1200 px. For example, a 300×100 viewBox gives a scale of
                // 4 and a 1200×400 bitmap.
                var escala = 1200f / Math.Max(preparado.Ancho, preparado.Alto);
                return Dibujar(preparado.Svg, (int)Math.Ceiling(preparado.Ancho * escala),
                    (int)Math.Ceiling(preparado.Alto * escala), null);
            }
            // SKBitmap.Decode returns null when the bytes are not an image it can read.
            return SKBitmap.Decode(datos);
        }

        /// <summary>La vista previa: los paneles uno debajo del otro, cada uno
        /// sobre su color de fondo y con un borde gris, en un PNG.</summary>
        public static byte[] Lamina(IReadOnlyList<(SKBitmap Imagen, SKColor Fondo)> paneles)
        {
            const int ancho = 1200, sepMin = 16;
            // Una sola escala para todos: ningún panel pasa de 1200 de ancho ni de 520 de alto.
            var escala = paneles.Min(p => Math.Min((float)ancho / p.Imagen.Width, 520f / p.Imagen.Height));
            var ancho2 = (int)Math.Ceiling(paneles.Max(p => p.Imagen.Width) * escala);
            var alto = paneles.Select(p => (int)Math.Ceiling(p.Imagen.Height * escala)).ToList();
            // With n panels there are n + 1 separators vertically and two horizontally.
            using var lamina = new SKBitmap(ancho2 + sepMin * 2, alto.Sum() + sepMin * (paneles.Count + 1));
            using var lienzo = new SKCanvas(lamina);
            lienzo.Clear(new SKColor(230, 230, 230));
            using var paint = new SKPaint { IsAntialias = true };
            using var bordeSkPaint = new SKPaint { Color = new SKColor(0x99, 0x99, 0x99), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
            var y = sepMin;
            for (var i = 0; i < paneles.Count; i++)
            {
                var w = (int)Math.Ceiling(paneles[i].Imagen.Width * escala);
                var destino = SKRect.Create(sepMin, y, w, alto[i]);
                // The background is filled before the image so that transparent parts show the
                // panel's colour. The border goes on last so it stays visible.
                using (var fondoSkPaint = new SKPaint { Color = paneles[i].Fondo })
                    lienzo.DrawRect(destino, fondoSkPaint);
                using (var imagen = SKImage.FromBitmap(paneles[i].Imagen))
                    lienzo.DrawImage(imagen, destino, new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
                lienzo.DrawRect(destino, bordeSkPaint);
                y += alto[i] + sepMin;
            }
            return Png(lamina);
        }

        /// <summary>Color escrito como #hex; null si viene vacío o no se entiende.</summary>
        public static SKColor? Color(string? valor) =>
            string.IsNullOrWhiteSpace(valor) || !SKColor.TryParse(valor.Trim(), out var color) ? null : color;
        #endregion
    }
}
