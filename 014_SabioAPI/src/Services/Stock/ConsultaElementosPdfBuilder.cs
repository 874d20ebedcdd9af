/*
 * Renders a stock query result as a landscape A4 PDF and returns its bytes. Generar writes a
 * centered title, an optional subtitle and the current timestamp, then a table with one row per
 * item. The table's columns come from ConstruirColumnas, based on the export request flags. Below
 * the table it adds a totals line from ConstruirLineaTotales, a record count and an optional
 * footer. Each ColumnaPdf keeps a header together with its cell extractor and alignment, so header
 * and body cells always line up.
 */
using System.Globalization;

using iTextSharp.text;
using iTextSharp.text.pdf;

using QuataTia.DTOs.Stock.ConsultaElementos;

namespace SabioAPI.Services.Stock;

public static class ConsultaElementosPdfBuilder
{
	public static byte[] Generar(
		IReadOnlyList<ConsultaElementoItemDTO> items,
		ConsultaElementosTotalesDTO totales,
		ConsultaElementosExportRequestDTO request,
		string subtitulo,
		string piePagina)
	{
		using MemoryStream stream = new();
		// Rotate swaps A4 width and height to get landscape. The margins are 28 points left and
		// right and 36 points top and bottom.
		Document document = new(PageSize.A4.Rotate(), 28, 28, 36, 36);
		// The writer must be attached before Open so that the content is written into the memory
		// stream.
		PdfWriter.GetInstance(document, stream);
		document.Open();

		Font titleFont = FontFactory.GetFont("Helvetica-Bold", 14);
		Font subtitleFont = FontFactory.GetFont("Helvetica", 9);
		Font headerFont = FontFactory.GetFont("Helvetica-Bold", 8);
		Font bodyFont = FontFactory.GetFont("Helvetica", 8);

		document.Add(new Paragraph("Informe de Stock", titleFont)
		{
			Alignment = Element.ALIGN_CENTER
		});

		if (!string.IsNullOrWhiteSpace(subtitulo))
		{
			document.Add(new Paragraph(subtitulo, subtitleFont)
			{
				Alignment = Element.ALIGN_CENTER
			});
		}

		document.Add(new Paragraph($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}", subtitleFont)
		{
			Alignment = Element.ALIGN_CENTER
		});
		// A single-space paragraph acts as a vertical spacer.
		document.Add(new Paragraph(" "));

		List<ColumnaPdf> columnas = ConstruirColumnas(request);
		PdfPTable table = new(columnas.Count)
		{
			WidthPercentage = 100
		};
		// Widths are relative and share space in proportion, and the array length matches the
		// column count.
		table.SetWidths(columnas.Select(c => c.RelativeWidth).ToArray());

		foreach (ColumnaPdf columna in columnas)
		{
			table.AddCell(new PdfPCell(new Phrase(columna.Header, headerFont))
			{
				BackgroundColor = new BaseColor(240, 240, 240),
				HorizontalAlignment = Element.ALIGN_CENTER,
				Padding = 4
			});
		}

		// Cells fill row by row, and each item adds exactly one cell per column, so every row
		// stays aligned with the headers.
		foreach (ConsultaElementoItemDTO item in items)
		{
			foreach (ColumnaPdf columna in columnas)
			{
				table.AddCell(new PdfPCell(new Phrase(columna.ObtenerValor(item), bodyFont))
				{
					HorizontalAlignment = columna.Alineacion,
					Padding = 3
				});
			}
		}

		document.Add(table);
		document.Add(new Paragraph(" "));

		document.Add(new Paragraph(ConstruirLineaTotales(totales, request), subtitleFont)
		{
			Alignment = Element.ALIGN_RIGHT
		});

		document.Add(new Paragraph($"Total registros: {items.Count}", subtitleFont)
		{
			Alignment = Element.ALIGN_RIGHT
		});

		if (!string.IsNullOrWhiteSpace(piePagina))
		{
			document.Add(new Paragraph(piePagina, subtitleFont));
		}

		// Close finishes the PDF in the stream. MemoryStream.ToArray still returns the data even
		// if the stream was closed along with it.
		document.Close();
		return stream.ToArray();
	}

	private sealed class ColumnaPdf
	{
		public ColumnaPdf(string header, float relativeWidth, Func<ConsultaElementoItemDTO, string> obtenerValor, int alineacion)
		{
			Header = header;
			RelativeWidth = relativeWidth;
			ObtenerValor = obtenerValor;
			Alineacion = alineacion;
		}

		public string Header { get; }
		public float RelativeWidth { get; }
		public Func<ConsultaElementoItemDTO, string> ObtenerValor { get; }
		public int Alineacion { get; }
	}

	private static List<ColumnaPdf> ConstruirColumnas(ConsultaElementosExportRequestDTO request)
	{
		// The valuation column is shown only when Valuac is between 1 and 5. ConstruirLineaTotales
		// repeats the same test so the column and its total appear together.
		bool mostrarImporte = request.Filtros.Valuac is >= 1 and <= 5;
		// Optional columns slot into a fixed order, with Comprometido between Físico and
		// Disponible. With every flag set and Valuac 3, the table has 9 columns.
		List<ColumnaPdf> columnas =
		[
			new("Código", 1.2f, i => i.Codart ?? string.Empty, Element.ALIGN_LEFT),
			new("Descripción", 2.5f, i => i.Descri ?? string.Empty, Element.ALIGN_LEFT),
			new("Rubro", 1.2f, i => i.NomRub ?? string.Empty, Element.ALIGN_LEFT),
			new("Físico", 0.9f, i => FormatearStock(i.StkFis), Element.ALIGN_RIGHT)
		];

		if (request.ConStkComprometido)
		{
			columnas.Add(new("Comprometido", 0.9f, i => FormatearStock(i.StkEgr), Element.ALIGN_RIGHT));
		}

		columnas.Add(new("Disponible", 0.9f, i => FormatearStock(i.StkDis), Element.ALIGN_RIGHT));

		if (request.ConKgTotales)
		{
			columnas.Add(new("Kg", 0.9f, i => i.Kg.ToString("N2", Cultura), Element.ALIGN_RIGHT));
		}

		if (request.ConUbicaciones)
		{
			columnas.Add(new("Ubicación", 1.2f, i => i.NomUbi ?? string.Empty, Element.ALIGN_LEFT));
		}

		if (mostrarImporte)
		{
			columnas.Add(new("Valuación", 1f, i => i.Valor.ToString("N2", Cultura), Element.ALIGN_RIGHT));
		}

		return columnas;
	}

	private static string ConstruirLineaTotales(ConsultaElementosTotalesDTO totales, ConsultaElementosExportRequestDTO request)
	{
		List<string> partes =
		[
			"Total Físico: " + FormatearDecimal(totales.TotFis),
			"Total Disponible: " + FormatearDecimal(totales.TotDis)
		];

		if (request.Filtros.Valuac is >= 1 and <= 5)
		{
			partes.Add("Total Valuación: " + totales.Valuac.ToString("N2", Cultura));
		}

		// Parts are separated by four spaces on a single line.
		return string.Join("    ", partes);
	}

	/// <summary>
	/// Rounds to whole units, so 1234.6 prints as "1.235" in es-AR.
	/// </summary>
	private static string FormatearDecimal(decimal valor)
		=> valor.ToString("N0", Cultura);

	/// <summary>
	/// Shows at most two decimals and drops trailing zeros, so 1234.5 prints as "1.234,5" and 10
	/// prints as "10".
	/// </summary>
	private static string FormatearStock(decimal valor)
		=> valor.ToString("#,##0.##", Cultura);

	/// <summary>
	/// The es-AR culture uses a dot for thousands and a comma for decimals in every number printed
	/// here.
	/// </summary>
	private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");
}
