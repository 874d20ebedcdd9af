/*
 * Builds an A4 PDF listing of articles and returns its bytes. It writes a centred title, an
 * optional filter line, today's date and a five-column table with one row per item. A count of the
 * rows and an optional footer follow.
 */
using QuataTia.DTOs.Articulos;
using System.Globalization;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace SabioAPI.Services.Domain;

public static class ArticulosListadoPdfBuilder
{
    /// <summary>
    /// Dates and IVA values are formatted for Argentine Spanish, so an alicuota of 21 prints as
    /// "21,00".
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

    public static byte[] Generar(
        IReadOnlyList<ArticuloABMListadoItemDTO> filas,
        string filtros,
        string piePagina)
    {
        using MemoryStream ms = new MemoryStream();
        // The margins are in points: 28 left and right, 36 top and bottom.
        Document doc = new Document(PageSize.A4, 28, 28, 36, 36);
        // Binds the writer to the memory stream; Open must come before any Add.
        PdfWriter.GetInstance(doc, ms);
        doc.Open();
        Font tituloFuente = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 14f);
        Font subFuente = FontFactory.GetFont(FontFactory.HELVETICA, 9f);
        Font headFuente = FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 8f);
        Font cellFuente = FontFactory.GetFont(FontFactory.HELVETICA, 8f);

        Paragraph titulo = new Paragraph("Listado de Articulos", tituloFuente) { Alignment = Element.ALIGN_CENTER };
        doc.Add(titulo);
        if (!string.IsNullOrWhiteSpace(filtros))
        {
            Paragraph fil = new Paragraph(filtros, subFuente) { Alignment = Element.ALIGN_CENTER };
            doc.Add(fil);
        }

        Paragraph fechaPara = new Paragraph($"Fecha: {DateTime.Now.ToString("d", Cultura)}", subFuente)
        { Alignment = Element.ALIGN_CENTER };
        doc.Add(fechaPara);
        // Adds a blank paragraph to leave space before the table.
        doc.Add(new Paragraph(" "));

        // The table fills cells row by row, five per row, so the five header cells form the first
        // row.
        PdfPTable t = new PdfPTable(5) { WidthPercentage = 100f };
        // The widths are relative and sum to 8.5, so the description column gets about 3.2/8.5 ≈
        // 38% of the page width.
        t.SetWidths(new float[] { 1.4f, 3.2f, 1.6f, 1.6f, 0.7f });
        string[] heads = { "Código", "Descripción", "Rubro", "Marca", "IVA" };
        foreach (string h in heads)
        {
            PdfPCell c = new PdfPCell(new Phrase(h, headFuente))
            {
                BackgroundColor = new BaseColor(240, 240, 240),
                HorizontalAlignment = Element.ALIGN_CENTER,
                Padding = 4f,
            };
            t.AddCell(c);
        }

        foreach (ArticuloABMListadoItemDTO f in filas)
        {
            // Each item adds exactly five cells in header order, which keeps the row-by-row
            // filling aligned.
            t.AddCell(new PdfPCell(new Phrase(f.Codigo, cellFuente)) { Padding = 3f });
            t.AddCell(new PdfPCell(new Phrase(f.Descripcion, cellFuente)) { Padding = 3f });
            t.AddCell(new PdfPCell(new Phrase(f.RubroNombre, cellFuente)) { Padding = 3f });
            t.AddCell(new PdfPCell(new Phrase(f.MarcaNombre, cellFuente)) { Padding = 3f });
            t.AddCell(new PdfPCell(new Phrase(f.AlicuotaIva.ToString("N2", Cultura), cellFuente))
            { Padding = 3f, HorizontalAlignment = Element.ALIGN_RIGHT });
        }

        doc.Add(t);
        doc.Add(new Paragraph(" "));
        // Counts the rows passed in, not a wider database total.
        Paragraph tot = new Paragraph($"Total: {filas.Count}", subFuente) { Alignment = Element.ALIGN_RIGHT };
        doc.Add(tot);
        if (!string.IsNullOrWhiteSpace(piePagina))
        {
            Paragraph pie = new Paragraph(piePagina, subFuente);
            doc.Add(pie);
        }

        // Close finishes writing the PDF into the stream, so the bytes must be read after it.
        doc.Close();
        return ms.ToArray();
    }
}
