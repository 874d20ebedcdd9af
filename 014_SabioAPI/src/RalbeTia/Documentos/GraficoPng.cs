/*
 * Turns a chart block into PNG bytes drawn with SkiaSharp. Dibujar first normalizes the block into
 * categories and equal-length series with Datos, then picks a layout with Tipo. It then hands the
 * data to one of four renderers: Torta, Barras, Calor, or ConEjes for columns, stacked, percent,
 * lines and areas. Each renderer measures its labels and legend first to fix the canvas height,
 * then passes a drawing callback to Lienzo, which paints at double scale and encodes the image.
 * Colors and the two typefaces are static, shared by all renderers, and resolved once when the
 * class is first used.
 */
using System.Globalization;

using QuataTia.DTOs.RalbeTia;
using SkiaSharp;

namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// Renderiza un bloque "chart" a PNG con SkiaSharp (sin DOM ni navegador) para incrustarlo en los
/// documentos exportados. <see cref="Tipo"/> elige el trazado a partir de la intención pedida
/// (<c>kind</c>) o, si no la hay, de los datos. <see cref="Dibujar"/> devuelve el PNG, o <c>null</c>
/// si el bloque no trae datos graficables.
/// </summary>
public static class GraficoPng
{
    /// <summary>Ancho lógico del lienzo en puntos; el alto se calcula solo.</summary>
    public const float AnchoBase = 900f;

    /// <summary>
    /// Escala de renderizado: el lienzo se dibuja al doble del tamaño lógico para que los textos
    /// queden nítidos, y `AnchoBase` sigue siendo el tamaño lógico del que parten las cajas.
    /// </summary>
    private const float Escala = 2f;

    /// <summary>
    /// Series are colored by index into this array; Datos keeps at most Paleta.Length series, so
    /// each series of a chart gets its own color even though lookups still use a modulo.
    /// </summary>
    private static readonly SKColor[] Paleta =
    [
        SKColor.Parse("2563EB"), SKColor.Parse("16A34A"), SKColor.Parse("F59E0B"),
        SKColor.Parse("DC2626"), SKColor.Parse("7C3AED"), SKColor.Parse("0891B2"),
        SKColor.Parse("DB2777"), SKColor.Parse("65A30D"), SKColor.Parse("EA580C"), SKColor.Parse("475569"),
    ];

    /// <summary>
    /// Gray tones: TextoSuave for tick and category labels, TextoFuerte for legend and value text,
    /// Grilla for grid lines and Eje for the zero axis.
    /// </summary>
    private static readonly SKColor TextoSuave = SKColor.Parse("6B7280");
    private static readonly SKColor TextoFuerte = SKColor.Parse("1F2937");
    private static readonly SKColor Grilla = SKColor.Parse("E5E7EB");
    private static readonly SKColor Eje = SKColor.Parse("9CA3AF");

    /// <summary>La tipografía de la hoja: la primera familia conocida que esté instalada.</summary>
    private static readonly SKTypeface Letra = Buscar(SKFontStyle.Normal);
    /// <summary>
    /// Pincel chooses between Letra and LetraNegrita through its negrita flag, so every text drawn
    /// here uses one of these two typefaces.
    /// </summary>
    private static readonly SKTypeface LetraNegrita = Buscar(SKFontStyle.Bold);

    /// <summary>Primera familia de la lista que Skia encuentra de verdad; si ninguna, la de fábrica.</summary>
    private static SKTypeface Buscar(SKFontStyle estilo)
    {
        // The order is the preference order; the first installed family wins.
        foreach (var familia in new[] { "Segoe UI", "Arial", "Helvetica", "Liberation Sans", "DejaVu Sans" })
        {
            var t = SKTypeface.FromFamilyName(familia, estilo);
            // When a family is missing, Skia can hand back a substitute typeface, so the returned
            // family name is compared to reject it and keep searching.
            if (t != null && string.Equals(t.FamilyName, familia, StringComparison.OrdinalIgnoreCase))
            {
                return t;
            }
        }
        // A null family name asks Skia for its default typeface for that style, and
        // SKTypeface.Default is the last resort if even that is null.
        return SKTypeface.FromFamilyName(null, estilo) ?? SKTypeface.Default;
    }

    /// <summary>PNG del gráfico y sus dimensiones en píxeles; <c>null</c> si no se puede graficar.</summary>
    public static (byte[] Png, int Ancho, int Alto)? Dibujar(AgentViewBlockDTO b, float anchoTotal = AnchoBase)
    {
        var (categorias, series) = Datos(b);
        // Besides rejecting empty blocks, this guard guarantees at least one non-null value, which
        // the renderers rely on when they call Min and Max or average label lengths.
        if (categorias.Count == 0 || series.Count == 0 || series.All(s => s.Valores.All(v => v == null)))
        {
            return null;
        }

        // The percent layout forces the "percent" format because its axis always shows shares from
        // 0 to 100; the other layouts keep the block's own format.
        var tipo = Tipo(b.Kind, categorias, series);
        var formato = tipo == "percent" ? "percent" : b.Format;
        // Only the first series is used for a pie; any other layout name (columns, stacked,
        // percent, lines, areas) falls to ConEjes.
        var png = tipo switch
        {
            "pie" => Torta(categorias, series[0], b.Format, anchoTotal),
            "bars" => Barras(categorias, series, b.Format, anchoTotal),
            "heatmap" => Calor(categorias, series, b.Format, anchoTotal),
            _ => ConEjes(tipo, categorias, series, formato, anchoTotal),
        };
        return png;
    }

    /// <summary>
    /// Categorías y series aunque el bloque llegue por cualquiera de sus formas: valores por serie,
    /// puntos con etiqueta por serie o los items planos del bloque.
    /// </summary>
    private static (List<string> Categorias, List<Serie> Series) Datos(AgentViewBlockDTO b)
    {
        // Null categories become empty strings and the list is capped at 60 entries.
        var categorias = (b.Categories ?? []).Select(c => c?.Trim() ?? "").Take(60).ToList();
        var series = new List<Serie>();
        // A series that has neither values nor points is dropped without taking a color slot.
        foreach (var s in (b.Series ?? []).Take(Paleta.Length))
        {
            // When a series has both, its Values win over its Points.
            if (s.Values is { Count: > 0 } vs)
            {
                // Values are kept whole here; they are padded or cut once the categories are final.
                series.Add(new Serie(s.Name, [.. Enumerable.Range(0, vs.Count).Select(i =>
                    i < s.Values.Count ? s.Values[i] : (decimal?)null)]));
            }
            else if (s.Points is { Count: > 0 } ps)
            {
                // Only when the block declares no categories does the first series with points
                // supply them; later point series are then matched to these labels.
                if (categorias.Count == 0)
                {
                    categorias = [.. s.Points.Select(p => p.Label).Take(60)];
                }
                // Each category takes the number of the first point whose label is exactly equal,
                // case-sensitive and untrimmed; for example categories [A, B] with points [B=5]
                // give [null, 5].
                series.Add(new Serie(s.Name, [.. categorias.Select(c =>
                    s.Points.FirstOrDefault(p => p.Label == c)?.Number)]));
            }
        }
        // Every series is padded with nulls or cut to the final category count, so each array
        // has exactly one slot per category.
        for (var j = 0; j < series.Count; j++)
        {
            // The old array is captured before the record is replaced, since the with-expression
            // builds a new Serie.
            var previos = series[j].Valores;
            series[j] = series[j] with { Valores = [.. Enumerable.Range(0, categorias.Count).Select(i =>
                i < previos.Length ? previos[i] : (decimal?)null)] };
        }

        // The flat Items form is used only when no series survived. Items lacking a number or a
        // label are skipped, and the single series is named after the block title, or empty.
        if (series.Count == 0 && b.Items is { Count: > 0 } items)
        {
            var unicas = items.Where(i => i.Number.HasValue && !string.IsNullOrWhiteSpace(i.Label)).Take(60).ToList();
            categorias = [.. unicas.Select(i => i.Label.Trim())];
            series.Add(new Serie(b.Title ?? "", [.. unicas.Select(i => i.Number)]));
        }
        return (categorias, series);
    }

    /// <summary>
    /// Tipo de imagen a partir del pedido y los datos. El campo `kind` acepta los nombres propios
    /// y sus sinónimos en singular; sin él, muchas categorías → líneas, nombres largos con una
    /// sola serie → barras y el resto → columnas.
    /// </summary>
    private static string Tipo(string? pedido, List<string> categorias, List<Serie> series)
    {
        // A null kind leaves k null, so none of the names below match and the choice falls to the
        // data.
        var k = pedido?.Trim().ToLowerInvariant();
        // Canonical names pass through unchanged; the checks below map singular or alternative
        // spellings onto them.
        if (k is "columns" or "stacked" or "percent" or "heatmap" or "bars" or "lines" or "areas" or "pie")
        {
            return k!;
        }
        if (k == "line")
        {
            return "lines";
        }
        if (k == "area")
        {
            return "areas";
        }
        if (k == "bar")
        {
            return "bars";
        }
        // Both spellings become the pie layout, which always draws with a central hole.
        if (k is "donut" or "doughnut")
        {
            return "pie";
        }
        // Sin kind o con uno no reconocido se decide por los datos: muchas categorías → líneas.
        if (categorias.Count > 12)
        {
            return "lines";
        }
        // Average is safe because Dibujar has already rejected empty categories; for example, one
        // series whose labels average 15 characters gives bars, while two series give columns
        // whatever the label length.
        return series.Count == 1 && categorias.Average(c => c.Length) > 12 ? "bars" : "columns";
    }

    // ───────────────────── lienzo y pinceles ─────────────────────

    /// <summary>Genera el lienzo al doble (<see cref="Escala"/>) y lo devuelve ya codificado junto
    /// con su tamaño real en píxeles.</summary>
    private static (byte[] Png, int Ancho, int Alto) Lienzo(float ancho, float alto, Action<SKCanvas> dibujar)
    {
        // Pixel size is the logical size times two, rounded up; for example 900 × 352.5 points
        // becomes 1800 × 705 pixels.
        var info = new SKImageInfo((int)Math.Ceiling(ancho * Escala), (int)Math.Ceiling(alto * Escala));
        using var surface = SKSurface.Create(info);
        var c = surface.Canvas;
        c.Clear(SKColors.White);
        // Scaling after the clear lets every drawing callback work in logical points.
        c.Scale(Escala);
        dibujar(c);
        using var imagen = surface.Snapshot();
        using var datos = imagen.Encode(SKEncodedImageFormat.Png, 100);
        // The returned size is in pixels, twice the logical size the callers measured.
        return (datos.ToArray(), info.Width, info.Height);
    }

    /// <summary>
    /// Each call builds a new paint and font, so callers own the Pluma and dispose of it with
    /// using.
    /// </summary>
    private static Pluma Pincel(SKColor color, float tamano = 12f, bool negrita = false, SKTextAlign alineacion = SKTextAlign.Left) =>
        new(new SKPaint { IsAntialias = true, Color = color }, new SKFont(negrita ? LetraNegrita : Letra, tamano), alineacion);

    /// <summary>Pincel de texto: SkiaSharp 3+ lleva el tamaño y la letra en SKFont y la alineación al dibujar.</summary>
    private sealed record Pluma(SKPaint Paint, SKFont Font, SKTextAlign Alineacion) : IDisposable
    {
        /// <summary>
        /// Widths come back in logical points for this font and size, the same units as the layout
        /// math.
        /// </summary>
        public float MeasureText(string texto) => Font.MeasureText(texto, Paint);
        public void Dispose() { Paint.Dispose(); Font.Dispose(); }
    }

    /// <summary>
    /// The x coordinate is the anchor the Pluma's alignment refers to: the left edge, the center or
    /// the right edge of the text.
    /// </summary>
    private static void DrawText(this SKCanvas c, string texto, float x, float y, Pluma p) => c.DrawText(texto, x, y, p.Alineacion, p.Font, p.Paint);

    /// <summary>
    /// Relleno and Trazo return new paints on every call; each caller disposes of them.
    /// </summary>
    private static SKPaint Relleno(SKColor color) => new() { IsAntialias = true, Color = color, Style = SKPaintStyle.Fill };

    private static SKPaint Trazo(SKColor color, float grosor) => new() { IsAntialias = true, Color = color, Style = SKPaintStyle.Stroke, StrokeWidth = grosor };

    /// <summary>
    /// A text that fits is returned unchanged; otherwise characters are dropped from the end until
    /// the text plus an ellipsis fits.
    /// </summary>
    private static string Recortar(string texto, Pluma p, float ancho)
    {
        if (p.MeasureText(texto) <= ancho)
        {
            return texto;
        }
        var corto = texto;
        // The loop stops at one character, so a very narrow width can still yield a result wider
        // than requested.
        while (corto.Length > 1 && p.MeasureText(corto + "…") > ancho)
        {
            corto = corto[..^1];
        }
        // Trailing spaces are trimmed so the ellipsis sits right against the last visible
        // character.
        return corto.TrimEnd() + "…";
    }

    private static string Cifra(decimal v, string? formato) => DocumentoMarkdown.Formatear(v, formato, true, false);

    /// <summary>Leyenda arriba del gráfico con cuadraditos de color; devuelve cuánto ocupa.</summary>
    private static float Leyenda(SKCanvas? c, IReadOnlyList<string> nombres, float x0, float y0, float ancho)
    {
        using var p = Pincel(TextoFuerte);
        var x = x0;
        var y = y0;
        for (var i = 0; i < nombres.Count; i++)
        {
            // Each entry is truncated to 220 points, so one long series name cannot take a whole
            // row.
            var n = Recortar(nombres[i], p, 220f);
            // The 16 points cover the 11-point swatch and its gap; the 18 points separate this
            // entry from the next.
            var ancho_item = 16f + p.MeasureText(n) + 18f;
            // A wrap happens only after a row already holds an entry, so an entry wider than the
            // row still gets a row to itself.
            if (x > x0 && x + ancho_item > x0 + ancho)
            {
                x = x0;
                y += 20f;
            }
            if (c != null)
            {
                using var q = Relleno(Paleta[i % Paleta.Length]);
                c.DrawRoundRect(new SKRect(x, y + 1, x + 11, y + 12), 2.5f, 2.5f, q);
                c.DrawText(n, x + 16f, y + 11f, p);
            }
            x += ancho_item;
        }
        // Each extra row adds 20 points to a base of 26, so a legend that wraps once reports 46.
        return y - y0 + 26f;
    }

    /// <summary>
    /// After Datos, Valores holds exactly one slot per category, with null marking a missing value.
    /// </summary>
    private sealed record Serie(string Nombre, decimal?[] Valores);

    // ───────────────────── barras y columnas ─────────────────────

    /// <summary>Escalón "bonito" (1, 2, 2,5, 5 × 10ⁿ) y rango redondeado con espacio para respirar.</summary>
    private static (decimal Desde, decimal Hasta, decimal Paso) Escalon(decimal min, decimal max, int marcas = 5)
    {
        // A flat range is widened so the scale has height: 0 becomes 0..1, 50 becomes 0..55, and
        // -20 becomes -20..-18.
        if (max == min)
        {
            max = max == 0 ? 1 : max + Math.Abs(max) * 0.1m;
            min = min == 0 ? 0 : Math.Min(0, min);
        }
        // The raw step spreads the range over the requested number of marks.
        var crudo = (double)(max - min) / marcas;
        var potencia = Math.Pow(10, Math.Floor(Math.Log10(crudo)));
        // This takes the smallest of 1, 2, 2.5, 5 or 10 times the power of ten that covers the raw
        // step; for example 0..830 gives a raw step of 166, a power of 100 and a step of 200. The
        // 10 ensures a match.
        var paso = (decimal)new[] { 1.0, 2.0, 2.5, 5.0, 10.0 }.Select(m => m * potencia).First(p => p >= crudo);
        // Bounds snap outward to multiples of the step, so 0..830 becomes 0..1000; because min is
        // below max, the two bounds always differ.
        return (Math.Floor(min / paso) * paso, Math.Ceiling(max / paso) * paso, paso);
    }

    /// <summary>Líneas y áreas comparten plano con las columnas agrupadas, apiladas o al 100 %.</summary>
    private static (byte[] Png, int Ancho, int Alto) ConEjes(string tipo, List<string> categorias,
        List<Serie> series, string? formato, float anchoTotal)
    {
        // En el 100 % cada valor pasa a ser su porción del total a la misma categoría.
        var valores = series.Select(s => s.Valores.Select(v => v ?? 0).ToArray()).ToList();
        // Each value becomes its share of the category's absolute total, so 30 and -10 become 75
        // and 25. A category whose values are all zero stays at zero. Nulls have already turned
        // into 0.
        if (tipo == "percent")
        {
            for (var k = 0; k < categorias.Count; k++)
            {
                var total = valores.Sum(v => Math.Abs(v[k]));
                foreach (var v in valores)
                {
                    v[k] = total == 0 ? 0 : Math.Abs(v[k]) * 100m / total;
                }
            }
        }

        var apilado = tipo is "stacked" or "percent";
        decimal min, max;
        if (apilado)
        {
            // Stacked bounds are the most negative sum of negatives and the largest sum of
            // positives over the categories; for example values 5, -3 and 4 in one category give
            // -3 and 9.
            min = Enumerable.Range(0, categorias.Count).Min(k => valores.Where(v => v[k] < 0).Sum(v => v[k]));
            max = Enumerable.Range(0, categorias.Count).Max(k => valores.Where(v => v[k] > 0).Sum(v => v[k]));
        }
        else
        {
            // Unstacked layouts scan the raw values with nulls removed and always include zero, so
            // columns grow from the zero axis.
            var todos = series.SelectMany(s => s.Valores).Where(v => v.HasValue).Select(v => v!.Value).ToList();
            min = Math.Min(0, todos.Min());
            max = Math.Max(0, todos.Max());
        }
        if (tipo == "percent")
        {
            // Percent always uses 0..100, which Escalon turns into steps of 20.
            max = 100m;
            min = 0m;
        }
        var (desde, hasta, paso) = Escalon(min, max);

        using var etiqueta = Pincel(TextoSuave, 11.5f, alineacion: SKTextAlign.Right);
        var marcas = new List<decimal>();
        // The half-step margin guarantees the top bound gets its tick; 0..1000 in steps of 200
        // gives six marks.
        for (var m = desde; m <= hasta + paso / 2; m += paso)
        {
            marcas.Add(m);
        }
        // The left margin fits the widest tick label plus 18 points of spacing.
        var izquierda = marcas.Max(m => etiqueta.MeasureText(Cifra(m, formato))) + 18f;

        using var categoria = Pincel(TextoSuave, 11.5f, alineacion: SKTextAlign.Center);
        var anchoPlano = anchoTotal - izquierda - 16f;
        var porCategoria = anchoPlano / categorias.Count;
        // Only every cada-th category gets a label, keeping at most 24 labels; 60 categories gives
        // cada = 3.
        var cada = Math.Max(1, (int)Math.Ceiling(categorias.Count / 24.0));
        // Labels are rotated when the widest one, cut to 26 characters plus an ellipsis, exceeds
        // 92 % of the width of one labelled stretch.
        var girar = categorias.Max(t => categoria.MeasureText(t.Length > 26 ? t[..26] + "…" : t)) > porCategoria * cada * 0.92f;
        // Rotated labels reserve height in proportion to their width, capped at 130 points; level
        // labels need 30.
        var alturaEtiquetas = girar ? Math.Min(categorias.Max(t => categoria.MeasureText(t.Length > 26 ? t[..26] + "…" : t)) * 0.6f + 18f, 130f) : 30f;

        var nombres = series.Select(s => s.Nombre).ToList();
        var conLeyenda = series.Count > 1;
        var arriba = 14f;
        // The plot area is always 300 points tall; only the legend and the label band change the
        // total height.
        var altoPlano = 300f;
        // La leyenda se mide primero para dibujar con el alto exacto que va a ocupar.
        var inicio = arriba + (conLeyenda ? Leyenda(null, nombres, izquierda, arriba, anchoPlano) : 0f);
        var alto = inicio + altoPlano + alturaEtiquetas + 8f;

        return Lienzo(anchoTotal, alto, c =>
        {
            // The legend is drawn again with the same arguments used for measuring, so tope
            // matches the height reserved in alto.
            var tope = arriba;
            if (conLeyenda)
            {
                tope += Leyenda(c, nombres, izquierda, arriba, anchoPlano);
            }
            // piso is the bottom of the plot, 8 points below the legend.
            var piso = tope + 8f + altoPlano;
            // The mapping is linear: desde sits on piso and hasta 300 points above it; with
            // 0..1000, a value of 500 lands 150 points above piso.
            float Y(decimal v) => piso - (float)((v - desde) / (hasta - desde)) * altoPlano;

            using (var grilla = Trazo(Grilla, 1f))
            {
                foreach (var m in marcas)
                {
                    var y = Y(m);
                    c.DrawLine(izquierda, y, izquierda + anchoPlano, y, grilla);
                    c.DrawText(Cifra(m, formato), izquierda - 8f, y + 4f, etiqueta);
                }
                using var eje = Trazo(Eje, 1.2f);
                // The zero line is drawn darker over the grid; when all data is positive it is
                // also the bottom line.
                c.DrawLine(izquierda, Y(0), izquierda + anchoPlano, Y(0), eje);

                for (var k = 0; k < categorias.Count; k += cada)
                {
                    var t = categorias[k].Length > 26 ? categorias[k][..26] + "…" : categorias[k];
                    var x = izquierda + porCategoria * (k + 0.5f);
                    if (girar)
                    {
                        // Each rotated label is translated to its own anchor and turned 35 degrees
                        // upward. Right alignment makes the text end under its category and run
                        // down to the left.
                        c.Save();
                        c.Translate(x, piso + 12f);
                        c.RotateDegrees(-35f);
                        using var gira = Pincel(TextoSuave, 11.5f, alineacion: SKTextAlign.Right);
                        c.DrawText(t, 0, 4f, gira);
                        c.Restore();
                    }
                    else
                    {
                        // Level labels may use the width of all cada slots they stand for, less 4
                        // points.
                        c.DrawText(Recortar(t, categoria, porCategoria * cada - 4f), x, piso + 18f, categoria);
                    }
                }

                // Lines and areas read the raw series, not the zero-filled copy, so missing values
                // are left out and the line joins the neighboring points.
                if (tipo is "lines" or "areas")
                {
                    for (var s = 0; s < series.Count; s++)
                    {
                        var color = Paleta[s % Paleta.Length];
                        var puntos = Enumerable.Range(0, categorias.Count)
                            .Where(k => series[s].Valores[k].HasValue)
                            .Select(k => new SKPoint(izquierda + porCategoria * (k + 0.5f), Y(series[s].Valores[k]!.Value)))
                            .ToList();
                        if (puntos.Count == 0)
                        {
                            continue;
                        }
                        using var trayecto = new SKPath();
                        trayecto.MoveTo(puntos[0]);
                        foreach (var p in puntos.Skip(1))
                        {
                            trayecto.LineTo(p);
                        }
                        // The area copies the line and closes it down to the zero axis under the
                        // last and first points.
                        if (tipo == "areas")
                        {
                            using var area = new SKPath(trayecto);
                            area.LineTo(puntos[^1].X, Y(0));
                            area.LineTo(puntos[0].X, Y(0));
                            area.Close();
                            // Fills are lighter when several series overlap.
                            using var relleno = Relleno(color.WithAlpha(series.Count > 1 ? (byte)48 : (byte)64));
                            c.DrawPath(area, relleno);
                        }
                        using var trazoSerie = Trazo(color, 2.5f);
                        trazoSerie.StrokeJoin = SKStrokeJoin.Round;
                        c.DrawPath(trayecto, trazoSerie);
                        // Markers are drawn only up to 24 categories: a white disc under a smaller
                        // colored one leaves a ring.
                        if (categorias.Count <= 24)
                        {
                            using var borde = Relleno(color);
                            using var centro = Relleno(SKColors.White);
                            foreach (var p in puntos)
                            {
                                c.DrawCircle(p, 4.5f, centro);
                                c.DrawCircle(p, 3.2f, borde);
                            }
                        }
                    }
                    // Values are printed only for one series with at most 12 categories, so the
                    // numbers stay readable.
                    if (series.Count == 1 && categorias.Count <= 12)
                    {
                        Valores(c, Enumerable.Range(0, categorias.Count)
                            .Select(k => (izquierda + porCategoria * (k + 0.5f), series[0].Valores[k])).ToList(), Y, formato);
                    }
                    // Returning here keeps the column code below from drawing over the lines.
                    return;
                }

                // Each category's group of columns takes 72 % of its slot and is centered in it.
                var ancho = porCategoria * 0.72f;
                for (var k = 0; k < categorias.Count; k++)
                {
                    var x = izquierda + porCategoria * k + (porCategoria - ancho) / 2f;
                    if (apilado)
                    {
                        // Positive and negative segments keep separate running totals, so they
                        // stack away from zero in opposite directions.
                        var pos = 0m;
                        var neg = 0m;
                        for (var s = 0; s < series.Count; s++)
                        {
                            var v = valores[s][k];
                            // Zeros, including former nulls, are skipped because they would draw
                            // empty segments.
                            if (v == 0)
                            {
                                continue;
                            }
                            // Cada segmento parte desde donde terminó el anterior del mismo signo.
                            var desdeApilado = v > 0 ? pos : neg;
                            var hastaApilado = desdeApilado + v;
                            if (v > 0) pos = hastaApilado; else neg = hastaApilado;
                            using var relleno = Relleno(Paleta[s % Paleta.Length]);
                            // Either end may be the higher one on screen, so the top is the
                            // smaller Y and the height is the absolute difference.
                            c.DrawRect(SKRect.Create(x, Math.Min(Y(desdeApilado), Y(hastaApilado)), ancho, Math.Abs(Y(hastaApilado) - Y(desdeApilado))), relleno);
                        }
                    }
                    else
                    {
                        // Grouped columns split the group width evenly among the series, with 1
                        // point trimmed on each side; a null value leaves its place empty.
                        var hueco = ancho / series.Count;
                        for (var s = 0; s < series.Count; s++)
                        {
                            if (series[s].Valores[k] is not { } v)
                            {
                                continue;
                            }
                            using var relleno = Relleno(Paleta[s % Paleta.Length]);
                            var centro = new SKRect(x + hueco * s + 1, Math.Min(Y(0), Y(v)), x + hueco * (s + 1) - 1, Math.Max(Y(0), Y(v)));
                            c.DrawRoundRect(centro, 2.5f, 2.5f, relleno);
                        }
                    }
                }

                // Single-series grouped columns print their values up to 16 categories.
                if (!apilado && series.Count == 1 && categorias.Count <= 16)
                {
                    Valores(c, Enumerable.Range(0, categorias.Count)
                        .Select(k => (izquierda + porCategoria * (k + 0.5f), series[0].Valores[k])).ToList(), Y, formato);
                }
            }
        });
    }

    /// <summary>Cifras sobre cada punto o columna; debajo si el valor es negativo.</summary>
    private static void Valores(SKCanvas c, List<(float X, decimal? V)> puntos, Func<decimal, float> y, string? formato)
    {
        // Null values are skipped. Non-negative values sit 7 points above their point, and
        // negative ones 15 points below, so the text clears the end of the column.
        using var p = Pincel(TextoFuerte, 11f, negrita: true, alineacion: SKTextAlign.Center);
        foreach (var (x, v) in puntos)
        {
            if (v is not { } val)
            {
                continue;
            }
            var arriba = val >= 0;
            c.DrawText(Cifra(val, formato), x, arriba ? y(val) - 7f : y(val) + 15f, p);
        }
    }

    /// <summary>
    /// Barras horizontales: una fila por categoría con el nombre a la izquierda, para los nombres
    /// largos que en columnas quedarían cortados.
    /// </summary>
    private static (byte[] Png, int Ancho, int Alto) Barras(List<string> categorias, List<Serie> series,
        string? formato, float anchoTotal)
    {
        using var etiqueta = Pincel(TextoFuerte, 12f, alineacion: SKTextAlign.Right);
        // The name column is capped at 240 points or 28 % of the width, whichever is smaller.
        var tope = Math.Min(240f, anchoTotal * 0.28f);
        var izquierda = Math.Min(categorias.Max(t => etiqueta.MeasureText(t)), tope) + 20f;
        // A single series uses 28-point rows. Several series use 12 points each plus 14 of
        // padding, so three series give 50-point rows.
        var porFila = series.Count == 1 ? 28f : 12f * series.Count + 14f;
        var conLeyenda = series.Count > 1;
        // 70 points are kept on the right for the value text printed past the bars.
        var anchoPlano = anchoTotal - izquierda - 70f;
        // The legend is measured at y = 10 and drawn there again later, so the rows start below
        // its measured height.
        var arriba = 12f + (conLeyenda ? Leyenda(null, series.Select(s => s.Nombre).ToList(), izquierda, 10f, anchoPlano) : 0f);

        // The extra 34 points leave room for the tick labels under the last row.
        var alto = arriba + porFila * categorias.Count + 34f;
        var todos = series.SelectMany(s => s.Valores).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // The scale always includes zero, so every bar starts from the zero axis; Dibujar ensures
        // the list is not empty.
        var (desde, hasta, paso) = Escalon(Math.Min(0, todos.Min()), Math.Max(0, todos.Max()));

        return Lienzo(anchoTotal, alto, c =>
        {
            if (conLeyenda)
            {
                Leyenda(c, series.Select(s => s.Nombre).ToList(), izquierda, 10f, anchoPlano);
            }
            float X(decimal v) => izquierda + (float)((v - desde) / (hasta - desde)) * anchoPlano;

            using var grilla = Trazo(Grilla, 1f);
            using var marca = Pincel(TextoSuave, 11f, alineacion: SKTextAlign.Center);
            for (var m = desde; m <= hasta + paso / 2; m += paso)
            {
                // Grid lines run vertically through all rows, and tick values sit 18 points below
                // the last row.
                c.DrawLine(X(m), arriba, X(m), arriba + porFila * categorias.Count, grilla);
                c.DrawText(Cifra(m, formato), X(m), arriba + porFila * categorias.Count + 18f, marca);
            }
            using var eje = Trazo(Eje, 1.2f);
            c.DrawLine(X(0), arriba, X(0), arriba + porFila * categorias.Count, eje);

            using var nombre = Pincel(TextoFuerte, 11f, negrita: true);
            for (var k = 0; k < categorias.Count; k++)
            {
                var y = arriba + porFila * k;
                // Names are right-aligned 10 points left of the plot and vertically centered in
                // their row.
                c.DrawText(Recortar(categorias[k], etiqueta, tope), izquierda - 10f, y + porFila / 2f + 4f, etiqueta);

                // Una barra por serie, separadas 12 puntos entre sí dentro de la fila.
                var espesor = series.Count == 1 ? 16f : 10f;
                for (var s = 0; s < series.Count; s++)
                {
                    if (series[s].Valores[k] is not { } v)
                    {
                        continue;
                    }
                    // A single bar is centered in its row. With several, bar s starts 7 + 12·s
                    // points down and is 10 thick, so in a 50-point row the third bar covers 31 to
                    // 41.
                    var fila = series.Count == 1 ? y + (porFila - espesor) / 2f : y + 7f + s * 12;
                    using var relleno = Relleno(Paleta[s % Paleta.Length]);
                    c.DrawRoundRect(new SKRect(Math.Min(X(0), X(v)), fila, Math.Max(X(0), X(v)), fila + espesor), 2.5f, 2.5f, relleno);
                    if (series.Count == 1)
                    {
                        // The value follows the end of the bar farthest right, which for a
                        // negative bar is the zero axis.
                        c.DrawText(Cifra(v, formato), Math.Max(X(0), X(v)) + 6f, fila + espesor - 4f, nombre);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Torta con hueco central: partes de mayor a menor (si son más de 8, las 7 primeras y "Otros"),
    /// el total en el centro y a la derecha cada parte con su cifra y su porcentaje.
    /// </summary>
    private static (byte[] Png, int Ancho, int Alto) Torta(List<string> categorias, Serie serie, string? formato, float anchoTotal)
    {
        // Only positive values count as parts; nulls, zeros and negatives vanish. The parts are
        // sorted from largest to smallest.
        var partes = categorias.Select((t, k) => (Etiqueta: t, Valor: serie.Valores[k] ?? 0m))
            .Where(p => p.Valor > 0).OrderByDescending(p => p.Valor).ToList();
        // At most 8 parts remain, which also keeps every part's color distinct.
        if (partes.Count > 8)
        {
            var resto = new List<(string, decimal)>();
            resto.AddRange(partes.Take(7));
            resto.Add(("Otros", partes.Skip(7).Sum(p => p.Valor)));
            partes = resto;
        }
        var total = partes.Sum(p => p.Valor);
        // The height grows 30 points per legend row above a 300-point minimum.
        var alto = Math.Max(300f, 40f + partes.Count * 30f);

        return Lienzo(anchoTotal, alto, c =>
        {
            // If no part is positive, the image is left blank white.
            if (total <= 0)
            {
                return;
            }
            // The radius is the smallest of half the height minus 20, 140, and 17 % of the width;
            // 900 × 300 gives 130.
            var radio = Math.Min(Math.Min(alto / 2 - 20f, 140f), anchoTotal * 0.17f);
            var centro = new SKPoint(40f + radio, alto / 2);
            var area = new SKRect(centro.X - radio, centro.Y - radio, centro.X + radio, centro.Y + radio);

            // Skia measures angles clockwise from three o'clock, so -90 starts the first wedge at
            // twelve o'clock.
            float angulo = -90f;
            for (var k = 0; k < partes.Count; k++)
            {
                // The sweep is proportional to the value: a part holding 25 % of the total spans
                // 90 degrees.
                var barrido = (float)(partes[k].Valor / total * 360m);
                using var relleno = Relleno(Paleta[k % Paleta.Length]);
                c.DrawArc(area, angulo, barrido, true, relleno);
                // A white outline over each wedge separates neighboring parts.
                using var div = Trazo(SKColors.White, 2f);
                c.DrawArc(area, angulo, barrido, true, div);
                angulo += barrido;
            }

            // El hueco en el medio lleva el total.
            using var hueco = Relleno(SKColors.White);
            // The hole covers 56 % of the radius and hides the wedge centers.
            c.DrawCircle(centro, radio * 0.56f, hueco);
            using var total2 = Pincel(TextoFuerte, 17f, negrita: true, alineacion: SKTextAlign.Center);
            using var etTotal = Pincel(TextoSuave, 11f, alineacion: SKTextAlign.Center);
            c.DrawText(Cifra(total, formato), centro.X, centro.Y + 4, total2);
            c.DrawText("Total", centro.X, centro.Y + 20, etTotal);

            var x = centro.X + radio + 50f;
            // The first baseline is placed so that the list of rows, 30 points each, is vertically
            // centered.
            var y = alto / 2 - partes.Count * 30f / 2f + 18f;
            using var etiqueta = Pincel(TextoFuerte, 12.5f);
            using var derecha = Pincel(TextoSuave, 12f, alineacion: SKTextAlign.Right);
            for (var k = 0; k < partes.Count; k++)
            {
                using var relleno = Relleno(Paleta[k % Paleta.Length]);
                c.DrawRoundRect(new SKRect(x, y - 10f, x + 12f, y + 2f), 2.5f, 2.5f, relleno);
                // The name is cut to 250 points or to the width left before the value column,
                // whichever is smaller.
                c.DrawText(Recortar(partes[k].Etiqueta, etiqueta, Math.Min(250f, anchoTotal - x - 170f)), x + 20f, y, etiqueta);
                // Argentine formatting with at most one decimal gives, for example, "12,3 %".
                var pct = (partes[k].Valor / total * 100).ToString("0.#", CultureInfo.GetCultureInfo("es-AR")) + " %";
                // The value and percentage are right-aligned at 420 points from the swatch, or 16
                // points from the right edge if that comes first.
                c.DrawText(Cifra(partes[k].Valor, formato) + "  ·  " + pct, Math.Min(anchoTotal - 16f, x + 420f), y, derecha);
                y += 30f;
            }
        });
    }

    // ───────────────────── mapa de calor ─────────────────────

    /// <summary>
    /// Grilla con una fila por serie y una celda por categoría; la intensidad de cada celda es su
    /// valor absoluto respecto del máximo del mapa, y la cifra va dentro si la celda es lo bastante
    /// ancha.
    /// </summary>
    private static (byte[] Png, int Ancho, int Alto) Calor(List<string> categorias, List<Serie> series, string? formato, float anchoTotal)
    {
        using var fila = Pincel(TextoFuerte, 11.5f, alineacion: SKTextAlign.Right);
        var tope = Math.Min(200f, anchoTotal * 0.25f);
        // The name column fits the widest series name, capped at 200 points or 25 % of the width.
        var izquierda = Math.Min(series.Max(s => fila.MeasureText(s.Nombre)), tope) + 16f;
        var n = categorias.Count;
        // All categories share the width equally; Dibujar ensures n is at least one.
        var celda = (anchoTotal - izquierda - 10f) / n;
        var arriba = 34f;
        // 34 points at the top hold the category labels, and each series row is 30 points tall.
        var alto = arriba + series.Count * 30f + 12f;
        // The scale uses absolute values. The default of 1 and the zero check below keep the
        // division by maximo from ever dividing by zero.
        var maximo = series.SelectMany(s => s.Valores).Where(v => v.HasValue).Select(v => Math.Abs(v!.Value)).DefaultIfEmpty(1m).Max();
        if (maximo == 0)
        {
            maximo = 1;
        }
        var claro = SKColor.Parse("EFF6FF");
        var oscuro = SKColor.Parse("1D4ED8");

        return Lienzo(anchoTotal, alto, c =>
        {
            using var notacion = Pincel(TextoSuave, 11f, alineacion: SKTextAlign.Center);
            for (var k = 0; k < n; k++)
            {
                c.DrawText(Recortar(categorias[k], notacion, celda - 4f), izquierda + celda * (k + 0.5f), arriba - 10f, notacion);
            }
            for (var s = 0; s < series.Count; s++)
            {
                var y = arriba + s * 30f;
                c.DrawText(Recortar(series[s].Nombre, fila, tope), izquierda - 8f, y + 19f, fila);
                for (var k = 0; k < n; k++)
                {
                    var v = series[s].Valores[k];
                    // Intensity runs from 0 to 1; a null gets 0 here and its own neutral fill
                    // below.
                    var relleno_pct = v == null ? 0f : (float)(Math.Abs(v.Value) / maximo);
                    // Each channel moves linearly from the light color to the dark one, so an
                    // intensity of 0.5 lands halfway between them.
                    var color = new SKColor(
                        (byte)(claro.Red + (oscuro.Red - claro.Red) * relleno_pct),
                        (byte)(claro.Green + (oscuro.Green - claro.Green) * relleno_pct),
                        (byte)(claro.Blue + (oscuro.Blue - claro.Blue) * relleno_pct));
                    using var relleno = Relleno(v == null ? SKColor.Parse("F9FAFB") : color);
                    c.DrawRoundRect(new SKRect(izquierda + celda * k + 1.5f, y + 1.5f, izquierda + celda * (k + 1) - 1.5f, y + 28.5f), 3f, 3f, relleno);
                    // La cifra se pinta dentro de la celda solo si esta es lo bastante ancha.
                    if (v != null && celda > 34f)
                    {
                        // Above 0.55 intensity the cell is dark enough that white text reads
                        // better than dark text.
                        using var cifra = Pincel(relleno_pct > 0.55f ? SKColors.White : TextoFuerte, 10.5f, alineacion: SKTextAlign.Center);
                        c.DrawText(Recortar(Cifra(v.Value, formato), cifra, celda - 4f), izquierda + celda * (k + 0.5f), y + 19f, cifra);
                    }
                }
            }
        });
    }
}
