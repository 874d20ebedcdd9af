/*
 * Builds the PDF for a weekly order of medias with iTextSharp, entirely in memory, and returns it
 * as a byte array. Generar reads a Modelo and lays out, in order, an orange title band, the boca,
 * semana and calidad lines, a two-cell row comparing the total with the cupo, a one-line summary
 * of deliveries per day, and a table with one row per Fila and one column per Dia. The order of
 * Modelo.Dias drives both the table headers and every row's cells, which are found by day Numero
 * in each Fila.Celdas. The small helpers only build styled table cells.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using QuataTia.Calculators.Faenas;
using System.Globalization;

namespace DorleLix.Services.Faenas;

/// <summary>PDF del pedido de medias semanal.</summary>
internal static class FaenasPedidoPdfBuilder
{
    /// <summary>
    /// Palette shared by Generar and the cell helpers; NaranjaSuave also alternates with Blanco to
    /// band the table rows.
    /// </summary>
    private static readonly BaseColor Naranja = new(232, 93, 4);
    private static readonly BaseColor NaranjaSuave = new(255, 243, 230);
    private static readonly BaseColor Texto = new(45, 45, 45);
    private static readonly BaseColor Gris = new(110, 110, 110);
    private static readonly BaseColor Linea = new(230, 220, 210);
    private static readonly BaseColor Blanco = new(255, 255, 255);


    internal sealed class Modelo
    {
        public string Empresa { get; init; } = string.Empty;
        public string Boca { get; init; } = string.Empty;
        public string Semana { get; init; } = string.Empty;
        public string Calidad { get; init; } = string.Empty;
        public decimal TotalMedias { get; init; }
        public int Cupo { get; init; }
        /// <summary>
        /// The order of this list sets the column order and the order of the Entregas line.
        /// </summary>
        public List<Dia> Dias { get; init; } = [];
        public List<Fila> Filas { get; init; } = [];
    }

    internal sealed class Dia
    {
        public short Numero { get; init; }
        public decimal Medias { get; init; }
        public string Etiqueta { get; init; } = string.Empty;
    }

    internal sealed class Fila
    {
        public string Forma { get; init; } = string.Empty;
        /// <summary>
        /// Keyed by Dia.Numero; a missing key, a null value and zero all print as a dash.
        /// </summary>
        public Dictionary<short, int?> Celdas { get; init; } = new();
    }

    public static byte[] Generar(Modelo m)
    {
        // ToArray is read only after doc.Close, which writes the end of the PDF into the stream;
        // reading earlier would give an incomplete file.
        using var ms = new MemoryStream();
        // Margins are in points: left, right, top, bottom.
        var doc = new Document(PageSize.A4, 36, 36, 36, 40);
        PdfWriter.GetInstance(doc, ms);
        doc.Open();

        var fTitulo = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 16, Blanco);
        var fEmpresa = FontFactory.GetFont(FontFactory.HELVETICA, 9, Blanco);
        var fBoca = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 14, Texto);
        var fSub = FontFactory.GetFont(FontFactory.HELVETICA, 10, Gris);
        var fTotalNum = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 22, Naranja);
        var fKpiLbl = FontFactory.GetFont(FontFactory.HELVETICA, 8, Gris);
        var fTh = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 8, Blanco);
        var fCelda = FontFactory.GetFont(FontFactory.HELVETICA, 9, Texto);
        var fForma = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 9, Texto);
        var fPie = FontFactory.GetFont(FontFactory.HELVETICA, 8, Gris);

        var banda = new PdfPTable(1) { WidthPercentage = 100 };
        banda.AddCell(CeldaFondo(new Phrase("PEDIDO DE MEDIAS\n", fTitulo) { Leading = 18 }, Naranja, 14, Element.ALIGN_LEFT));
        // A blank or whitespace Empresa falls back to the text "Faena".
        var empresa = string.IsNullOrWhiteSpace(m.Empresa) ? "Faena" : m.Empresa.Trim();
        banda.AddCell(CeldaFondo(new Phrase(empresa, fEmpresa), Naranja, 8, Element.ALIGN_LEFT));
        doc.Add(banda);
        doc.Add(new Paragraph(" ") { SpacingAfter = 4 });

        doc.Add(new Paragraph(m.Boca, fBoca) { SpacingAfter = 2 });
        doc.Add(new Paragraph(m.Semana, fSub) { SpacingAfter = 2 });
        if (!string.IsNullOrWhiteSpace(m.Calidad))
            doc.Add(new Paragraph("Calidad " + m.Calidad, fSub) { SpacingAfter = 8 });

        var kpis = new PdfPTable(2) { WidthPercentage = 100, SpacingAfter = 10 };
        kpis.SetWidths(new float[] { 1f, 1f });
        kpis.AddCell(Kpi("TOTAL MEDIAS", PedidoMediasCalculator.TextoMedias(m.TotalMedias), fTotalNum, fKpiLbl));
        // A cupo of zero or less shows a dash here and "Sin cupo" as the control text, whatever
        // the total is.
        var cupoTexto = m.Cupo <= 0 ? "—" : m.Cupo.ToString(CultureInfo.InvariantCulture);
        // Example: Cupo 100 and TotalMedias 92.5 give 7.5, shown as "Faltan" plus
        // TextoMedias(7.5); a total of 104 gives -4, negated so "Sobran" gets a positive 4.
        var diferencia = (decimal)m.Cupo - m.TotalMedias;
        var difTexto = m.Cupo <= 0
            ? "Sin cupo"
            : diferencia == 0 ? "Completo"
            : diferencia > 0 ? "Faltan " + PedidoMediasCalculator.TextoMedias(diferencia)
            : "Sobran " + PedidoMediasCalculator.TextoMedias(-diferencia);
        kpis.AddCell(Kpi("CUPO / CONTROL", cupoTexto + "   ·   " + difTexto, fForma, fKpiLbl));
        doc.Add(kpis);

        // Days with zero or negative Medias are left out; the query is lazy, so Any and Join each
        // run it.
        var dias = m.Dias.Where(d => d.Medias > 0).Select(d => d.Etiqueta + " " + PedidoMediasCalculator.TextoMedias(d.Medias));
        var entregas = dias.Any() ? "Entregas: " + string.Join("  ·  ", dias) : "Sin entregas cargadas.";
        doc.Add(new Paragraph(entregas, fForma) { SpacingAfter = 10 });

        // One column for the forma name plus one per day; with 5 days the widths 2.6, 1, 1, 1, 1,
        // 1 give the first column 2.6/7.6 of the width.
        var cols = 1 + m.Dias.Count;
        // HeaderRows = 1 repeats the header row on each page when the table spills over.
        var tabla = new PdfPTable(cols) { WidthPercentage = 100, HeaderRows = 1 };
        var w = new float[cols];
        w[0] = 2.6f;
        for (var i = 1; i < cols; i++)
            w[i] = 1f;
        tabla.SetWidths(w);

        tabla.AddCell(Th("FORMA", fTh, Element.ALIGN_LEFT));
        foreach (var d in m.Dias)
        {
            var label = d.Etiqueta.ToUpperInvariant();
            if (d.Medias > 0)
                label += $"\n{d.Medias}";
            tabla.AddCell(Th(label, fTh, Element.ALIGN_CENTER));
        }

        // With no rows, a single cell spanning all columns keeps the table from being empty.
        if (m.Filas.Count == 0)
        {
            var vacio = new PdfPCell(new Phrase("No hay formas con cantidad en esta boca.", fCelda))
            {
                Colspan = cols, Padding = 10, BorderColor = Linea, HorizontalAlignment = Element.ALIGN_CENTER
            };
            tabla.AddCell(vacio);
        }
        else
        {
            // The flag flips after each row, so the first row is white and the second soft orange.
            var par = false;
            foreach (var fila in m.Filas)
            {
                var fondo = par ? NaranjaSuave : Blanco;
                par = !par;
                tabla.AddCell(Td(fila.Forma, fForma, Element.ALIGN_LEFT, fondo));
                foreach (var d in m.Dias)
                {
                    // TryGetValue leaves n null when the day has no entry.
                    fila.Celdas.TryGetValue(d.Numero, out var n);
                    var texto = n is null or 0 ? "—" : n.Value.ToString(CultureInfo.InvariantCulture);
                    tabla.AddCell(Td(texto, fCelda, Element.ALIGN_CENTER, fondo));
                }
            }
        }

        doc.Add(tabla);
        doc.Add(new Paragraph(" ") { SpacingBefore = 12 });
        doc.Add(new Paragraph("Semana cerrada. Este PDF es el pedido confirmado para la sucursal.", fPie));
        // The stamp uses the local clock of the machine generating the file.
        doc.Add(new Paragraph($"Generado {DateTime.Now:dd/MM/yyyy HH:mm}", fPie));

        doc.Close();
        return ms.ToArray();
    }

    /// <summary>
    /// Day 1 is labeled as the following Monday; every other number goes to NombreDia.
    /// </summary>
    internal static string EtiquetaDia(short dia) =>
        dia == 1 ? "Lunes (sig.)" : PedidoMediasCalculator.NombreDia(dia);

    /// <summary>
    /// Vertical padding is set by the caller, horizontal padding is fixed at 12.
    /// </summary>
    private static PdfPCell CeldaFondo(Phrase frase, BaseColor fondo, float padding, int align) =>
        new(frase)
        {
            BackgroundColor = fondo,
            Border = Rectangle.NO_BORDER,
            PaddingTop = padding,
            PaddingBottom = padding,
            PaddingLeft = 12,
            PaddingRight = 12,
            HorizontalAlignment = align
        };

    /// <summary>
    /// The label and the value share one cell, split by a newline, each in its own font.
    /// </summary>
    private static PdfPCell Kpi(string etiqueta, string valor, Font valorFont, Font etiquetaFont)
    {
        var p = new Paragraph();
        p.Add(new Chunk(etiqueta + "\n", etiquetaFont));
        p.Add(new Chunk(valor, valorFont));
        return new PdfPCell(p)
        {
            BackgroundColor = NaranjaSuave,
            Border = Rectangle.NO_BORDER,
            Padding = 10,
            PaddingRight = 14
        };
    }

    /// <summary>
    /// The border color matches the background, so header cells show no visible grid.
    /// </summary>
    private static PdfPCell Th(string texto, Font font, int align) =>
        new(new Phrase(texto, font))
        {
            BackgroundColor = Naranja,
            HorizontalAlignment = align,
            VerticalAlignment = Element.ALIGN_MIDDLE,
            Padding = 6,
            BorderColor = Naranja
        };

    /// <summary>
    /// Body cells get the light Linea border and the row's banding color.
    /// </summary>
    private static PdfPCell Td(string texto, Font font, int align, BaseColor fondo) =>
        new(new Phrase(texto, font))
        {
            BackgroundColor = fondo,
            HorizontalAlignment = align,
            VerticalAlignment = Element.ALIGN_MIDDLE,
            Padding = 5,
            BorderColor = Linea
        };
}
