/*
 * Builds an in-memory Excel workbook from a DataTable and returns its bytes. It writes a single
 * sheet "Datos" with an optional title block, a header row, one row per DataRow and an optional
 * totals row of SUM formulas. When formatoNumeros is true it also styles the header, formats
 * numbers, freezes the rows above the data, sizes the columns and adds an AutoFilter. One counter
 * tracks the 1-based number of the last written row, and the header, SUM and AutoFilter references
 * are all derived from it.
 */
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QuataTia.DTOs.Exportaciones;


namespace SabioAPI.Services;

public partial class ExportacionesAdminService : IExportacionesAdminService
{
    /// <summary>
    /// Cell values are written positionally without CellReference, so the DataTable's column order
    /// must match headers. Totales holds column ordinals, not letters.
    /// </summary>
    private static byte[] GenerarXlsx(DataTable data, string[] headers, bool formatoNumeros, EncabezadoExcel? encabezado = null)
    {
        using var ms = new MemoryStream();
        // The document must be disposed before ms.ToArray so the package is fully written to the
        // stream. The inner using block ends before the return for that reason.
        using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            var wbPart = doc.AddWorkbookPart();
            wbPart.Workbook = new Workbook();

            // Estilos: formatos numericos, de fecha y de encabezado.
            var stylesPart = wbPart.AddNewPart<WorkbookStylesPart>();
            // StyleIndex values used below point into CellFormats: 0 default, 1 date, 2
            // "#,##0.00", 3 "0", 4 bold header with fill, 5 title, 6 grey filter text, 7 and 8
            // totals with a top border. Each Count matches its child count.
            stylesPart.Stylesheet = new Stylesheet(
                new NumberingFormats(
                    new NumberingFormat { NumberFormatId = 164U, FormatCode = "dd/mm/yyyy" })
                { Count = 1U },
                new Fonts(
                    new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }),
                    new Font(new Bold(), new FontSize { Val = 11 }, new FontName { Val = "Calibri" }),
                    new Font(new Bold(), new FontSize { Val = 14 }, new FontName { Val = "Calibri" }),
                    new Font(new FontSize { Val = 10 }, new Color { Rgb = "FF595959" }, new FontName { Val = "Calibri" }))
                { Count = 4U },
                new Fills(
                    new Fill(new PatternFill { PatternType = PatternValues.None }),
                    new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                    new Fill(new PatternFill(new ForegroundColor { Rgb = "FFF3E6ED" }) { PatternType = PatternValues.Solid }))
                { Count = 3U },
                new Borders(
                    new Border(),
                    new Border(
                        new LeftBorder(),
                        new RightBorder(),
                        new TopBorder(new Color { Rgb = "FF595959" }) { Style = BorderStyleValues.Thin },
                        new BottomBorder(),
                        new DiagonalBorder()))
                { Count = 2U },
                new CellStyleFormats(new CellFormat()) { Count = 1U },
                new CellFormats(
                    new CellFormat(),
                    new CellFormat { NumberFormatId = 164U, ApplyNumberFormat = true },
                    new CellFormat { NumberFormatId = 4U, ApplyNumberFormat = true },
                    new CellFormat { NumberFormatId = 1U, ApplyNumberFormat = true },
                    new CellFormat { FontId = 1U, FillId = 2U, ApplyFont = true, ApplyFill = true },
                    new CellFormat { FontId = 2U, ApplyFont = true },
                    new CellFormat { FontId = 3U, ApplyFont = true },
                    new CellFormat { NumberFormatId = 4U, FontId = 1U, BorderId = 1U, ApplyNumberFormat = true, ApplyFont = true, ApplyBorder = true },
                    new CellFormat { NumberFormatId = 1U, FontId = 1U, BorderId = 1U, ApplyNumberFormat = true, ApplyFont = true, ApplyBorder = true }
                ) { Count = 9U },
                new CellStyles(new CellStyle { Name = "Normal", FormatId = 0U, BuiltinId = 0U }) { Count = 1U });
            stylesPart.Stylesheet.Save();

            var wsPart = wbPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            var worksheet = new Worksheet();
            wsPart.Worksheet = worksheet;

            var sheets = wbPart.Workbook.AppendChild(new Sheets());
            sheets.Append(new Sheet { Id = wbPart.GetIdOfPart(wsPart), SheetId = 1, Name = "Datos" });

            // Holds the 1-based number of the last row appended. Rows carry no RowIndex, so it
            // must be incremented for every row added, blank ones included.
            uint firstColumnSize = 0;
            if (encabezado is not null && !string.IsNullOrWhiteSpace(encabezado.Titulo))
            {
                firstColumnSize++;
                var tituloRow = new Row();
                tituloRow.Append(new Cell { DataType = CellValues.String, StyleIndex = 5, CellValue = new CellValue(encabezado.Titulo) });
                sheetData.Append(tituloRow);

                // Each filter is formatted and the results are joined with " · ". A null or empty
                // list gives an empty string, and then no filter row is written.
                var filtrosTexto = string.Join(" · ", (encabezado.Filtros ?? Array.Empty<FiltroAplicadoDTO>()).Select(FormatearFiltroAplicado));
                if (filtrosTexto.Length > 0)
                {
                    firstColumnSize++;
                    var filtrosRow = new Row();
                    filtrosRow.Append(new Cell { DataType = CellValues.String, StyleIndex = 6, CellValue = new CellValue(filtrosTexto) });
                    sheetData.Append(filtrosRow);
                }

                // Adds an empty spacer row between the title block and the header row.
                firstColumnSize++;
                sheetData.Append(new Row());
            }

            // With a title and filters the header lands on row 4 (title 1, filters 2, blank 3).
            // Without a title it is row 1.
            firstColumnSize++;
            var firstColumnHeader = firstColumnSize;

            var headerRow = new Row();
            foreach (var h in headers)
            {
                headerRow.Append(new Cell
                {
                    DataType = CellValues.String,
                    StyleIndex = formatoNumeros ? 4U : 0U,
                    CellValue = new CellValue(h ?? string.Empty)
                });
            }
            sheetData.Append(headerRow);
            // Column widths start at header length and are widened only when formatoNumeros is
            // true.
            var columnWidths = headers.Select(h => (h ?? string.Empty).Length).ToArray();
            var invariant = System.Globalization.CultureInfo.InvariantCulture;

            foreach (DataRow dr in data.Rows)
            {
                firstColumnSize++;
                var rowInfo = new Row();

                foreach (DataColumn dc in data.Columns)
                {
                    var value = dr[dc];
                    // Dates count as 10 characters, the length of dd/mm/yyyy. Other values use
                    // their invariant string length.
                    if (formatoNumeros && dc.Ordinal < columnWidths.Length)
                        columnWidths[dc.Ordinal] = Math.Max(columnWidths[dc.Ordinal], value is DateTime ? 10 : (System.Convert.ToString(value, invariant) ?? string.Empty).Length);

                    Cell cell;
                    // Null and DBNull become empty string cells, so the row keeps its column
                    // positions.
                    if (value == null || value is DBNull)
                    {
                        cell = new Cell { DataType = CellValues.String, CellValue = new CellValue(string.Empty) };
                    }
                    else
                    {
                        switch (value)
                        {
                            case DateTime dt:
                                // Dates are stored as OLE Automation serial numbers with no
                                // DataType, so they count as numbers. Style 1 shows them as
                                // dd/mm/yyyy.
                                cell = new Cell { StyleIndex = 1U, CellValue = new CellValue(dt.ToOADate().ToString(invariant)) };
                                break;
                            case bool b:
                                cell = new Cell { DataType = CellValues.Boolean, CellValue = new CellValue(b ? "1" : "0") };
                                break;
                            // Numbers are written with the invariant culture so the cell XML
                            // always uses '.' as the decimal separator, whatever the server
                            // locale.
                            case int _ or long _ or short _:
                                cell = new Cell { DataType = CellValues.Number, StyleIndex = formatoNumeros ? 3U : 0U, CellValue = new CellValue(System.Convert.ToString(value, invariant) ?? string.Empty) };
                                break;
                            case decimal _ or double _ or float _:
                                cell = new Cell { DataType = CellValues.Number, StyleIndex = formatoNumeros ? 2U : 0U, CellValue = new CellValue(System.Convert.ToString(value, invariant) ?? string.Empty) };
                                break;
                            default:
                                cell = new Cell { DataType = CellValues.String, CellValue = new CellValue(value.ToString() ?? string.Empty) };
                                break;
                        }
                    }

                    rowInfo.Append(cell);
                }

                sheetData.Append(rowInfo);
            }

            // lastRow is captured before the totals row is added, so SUM ranges and the AutoFilter
            // cover only the header and data rows.
            var lastColumn = LetraColumna(Math.Max(headers.Length - 1, 0));
            var lastRow = firstColumnSize;

            // Totals are written regardless of formatoNumeros, but only when there is at least one
            // data row.
            if (encabezado is not null && encabezado.Totales is not null && encabezado.Totales.Count > 0 && data.Rows.Count > 0)
            {
                firstColumnSize++;
                var totalRow = new Row();
                foreach (DataColumn dc in data.Columns)
                {
                    // Columns not listed in Totales get an empty styled cell. Column 0 gets the
                    // "Total" label unless it is itself totaled.
                    if (!encabezado.Totales.Contains(dc.Ordinal))
                    {
                        totalRow.Append(new Cell
                        {
                            CellReference = $"{LetraColumna(dc.Ordinal)}{firstColumnSize}",
                            DataType = CellValues.String,
                            StyleIndex = 7U,
                            CellValue = new CellValue(dc.Ordinal == 0 ? "Total" : string.Empty)
                        });
                        continue;
                    }

                    var column = LetraColumna(dc.Ordinal);
                    // Integer columns total with style 8 ("0"), all others with style 7
                    // ("#,##0.00"). Example: header on row 4 and three data rows give lastRow 7,
                    // so column B on row 8 gets SUM(B5:B7).
                    var incluyeMonedaPorTipo = dc.DataType == typeof(int) || dc.DataType == typeof(long) || dc.DataType == typeof(short);
                    totalRow.Append(new Cell
                    {
                        CellReference = $"{column}{firstColumnSize}",
                        StyleIndex = incluyeMonedaPorTipo ? 8U : 7U,
                        CellFormula = new CellFormula($"SUM({column}{firstColumnHeader + 1}:{column}{lastRow})")
                    });
                }

                sheetData.Append(totalRow);
            }

            // Worksheet children must follow schema order: SheetViews, then Columns, then
            // SheetData, then AutoFilter. The Append calls below keep that order.
            if (formatoNumeros)
            {
                // Freezes every row down to the header, and scrolling starts at the first data
                // row. Example: header on row 4 gives TopLeftCell A5.
                worksheet.Append(new SheetViews(new SheetView(new Pane
                {
                    VerticalSplit = firstColumnHeader,
                    TopLeftCell = $"A{firstColumnHeader + 1}",
                    ActivePane = PaneValues.BottomLeft,
                    State = PaneStateValues.Frozen
                })
                { WorkbookViewId = 0U })
                { });

                // Width is the longest text plus 2, at least 10. Example: header "Monto" (5) with
                // longest value "12345.67" (8) gives max(10, 10) = 10.
                if (headers.Length > 0)
                    worksheet.Append(new Columns(columnWidths.Select((width, index) =>
                        new Column { Min = (uint)(index + 1), Max = (uint)(index + 1), Width = Math.Max(10, width + 2), BestFit = true, CustomWidth = true }).ToArray()));
            }

            worksheet.Append(sheetData);

            // The filter range spans from the header row to the last data row. Its last column
            // comes from headers.Length, not from the DataTable.
            if (formatoNumeros && headers.Length > 0 && data.Rows.Count > 0)
                worksheet.Append(new AutoFilter { Reference = $"A{firstColumnHeader}:{lastColumn}{lastRow}" });

            wbPart.Workbook.Save();
        }
        // The stream is read here, after the document has been disposed and its content written to
        // it.
        return ms.ToArray();
    }
}
