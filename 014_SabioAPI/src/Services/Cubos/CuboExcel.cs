/*
 * Builds an .xlsx workbook in memory from a pivot result and returns its bytes. Generar writes the
 * title and header lines, then a multi-row column header with merged cells, then one row per pivot
 * row: a label in column A followed by one value cell per column and measure. It then adds the
 * frozen panes, the column widths and outline, and the styles. Plegado turns the optional screen
 * view into sets of route keys that decide which rows and columns start hidden or collapsed.
 * Estilos hands out deduplicated cell-format indexes while cells are built, so its stylesheet can
 * only be emitted after every row exists.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QuataTia.DTOs.Cubos;

namespace SabioAPI.Services.Cubos;

/// <summary>
/// Exporta el resultado del pivote a un libro Excel (.xlsx).
///
/// La jerarquía de filas va en la primera columna, con sangría por nivel y
/// agrupada con el esquema de Excel; las columnas se agrupan de la misma forma.
/// Subtotales y totales llevan su propio fondo.
///
/// Si se pasa la vista de la pantalla, el libro arranca con el mismo corte
/// abierto que tenía el drill al descargarse.
/// </summary>
internal static class CuboExcel
{
    // Anchos fijos de la columna de filas y de cada columna de valor.
    private const int AnchoFilas = 48;
    private const int AnchoValor = 15;

    /// <summary>
    /// <paramref name="vista"/> trae lo que ya estaba abierto de una exploración
    /// en curso: las filas y columnas visibles y los subtotales desplegados.
    /// Si es null, todas las filas y columnas quedan visibles y abiertas.
    /// </summary>
    public static byte[] Generar(PivotResultadoDTO r, string titulo, IReadOnlyList<string> encabezado,
        PivotResultadoDTO? vista = null)
    {
        // With a null view every Plegado query answers true, so everything starts visible and
        // open.
        var plegado = new Plegado(vista);
        using var ms = new MemoryStream();
        // The package is written into ms when doc is disposed at the end of this block, which is
        // why ToArray is only called after the block closes.
        using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            var libro = doc.AddWorkbookPart();
            libro.Workbook = new Workbook();

            var estilos = new Estilos();
            var hoja = libro.AddNewPart<WorksheetPart>();
            var datos = new SheetData();
            var combinadas = new MergeCells();

            // Encabezado del reporte: título y corte aplicado.
            uint fila = 1;
            // At least 1 so that, with no measures, each pivot column still maps to one Excel
            // column and the later j % medidas and j / medidas never divide by zero. For example,
            // 3 columns × 2 measures gives 6 value columns, and value 4 is measure 0 of column 2.
            int medidas = Math.Max(1, r.Medidas.Count);
            int totalCols = r.Columnas.Count * medidas;
            AgregarFila(datos, fila, [Texto(1, fila, titulo, estilos.Titulo)]);
            fila++;
            foreach (var linea in encabezado)
            {
                AgregarFila(datos, fila, [Texto(1, fila, linea, estilos.Subtitulo)]);
                fila++;
            }

            fila++; // fila en blanco antes del encabezado dinámico
            uint inicioEnc = fila;
            // At least one header row, so the corner cell always has a row even when the result
            // reports none.
            uint niveles = (uint)Math.Max(1, r.FilasEncabezado);

            // Header cells are collected per sheet row because a header that spans rows drops
            // filler cells into later rows; each list is sorted before it is written.
            var filasXF = new Dictionary<uint, List<Cell>>();
            for (uint i = 0; i < niveles; i++)
            {
                filasXF[inicioEnc + i] = new List<Cell>();
            }

            filasXF[inicioEnc].Add(Texto(1, inicioEnc, string.Join(" › ", r.NivelesFilas), estilos.Esquina));
            if (niveles > 1)
            {
                // The corner cell is merged down over all header rows. For example, inicioEnc 5
                // with 3 levels gives A5:A7.
                combinadas.Append(new MergeCell { Reference = $"A{inicioEnc}:A{inicioEnc + niveles - 1}" });
            }

            foreach (var c in r.Encabezado)
            {
                // c.Fila is an offset inside the header block, and c.Columna is zero-based over
                // the value columns, so 2 skips the label column. c.Fila plus RowSpan must stay
                // within niveles, because filasXF only has keys for those rows.
                uint xf = inicioEnc + (uint)c.Fila;
                int col = 2 + c.Columna;
                uint estilo = c.Tipo switch
                {
                    "Subtotal" => estilos.EncabezadoSub,
                    "Total" => estilos.EncabezadoTot,
                    _ => estilos.Encabezado,
                };
                filasXF[xf].Add(Texto(col, xf, c.Etiqueta, estilo));

                int cs = Math.Max(1, c.ColSpan);
                uint rs = (uint)Math.Max(1, c.RowSpan);
                for (uint dr = 0; dr < rs; dr++)
                {
                    for (int dc = 0; dc < cs; dc++)
                    {
                        // The anchor cell already holds the label. The other covered cells get
                        // empty cells with the same style so that the fill and border paint the
                        // whole merged area. For example, ColSpan 2 at column 3 of row 5 gives a
                        // label in C5, an empty D5 and the merge C5:D5.
                        if (dr == 0 && dc == 0) continue;
                        filasXF[xf + dr].Add(Vacia(col + dc, xf + dr, estilo));
                    }
                }
                if (cs > 1 || rs > 1)
                {
                    combinadas.Append(new MergeCell { Reference = $"{Ref(col, xf)}:{Ref(col + cs - 1, xf + rs - 1)}" });
                }
            }

            // En cada fila de encabezado: la celda de la esquina y las columnas del dinámico.
            for (uint i = 0; i < niveles; i++)
            {
                var f = inicioEnc + i;
                // Row 0 already received the corner label. The later header rows need a styled
                // empty A cell inside the vertical merge.
                if (i > 0) filasXF[f].Add(Vacia(1, f, estilos.Esquina));
                // Sorted by numeric column rather than by reference text, so AA comes after Z.
                AgregarFila(datos, f, filasXF[f].OrderBy(x => ColumnaDe(x.CellReference!.Value!)).ToList());
            }
            fila = inicioEnc + niveles;

            // El plegado es solo de presentación: cada fila lleva su nivel de
            // esquema y queda oculta o plegada según la vista.
            uint inicioDatos = fila;
            byte maxNivel = 0;
            for (int i = 0; i < r.Filas.Count; i++)
            {
                var f = r.Filas[i];
                // A negative level marks a total row. Total rows get no outline level and are
                // never hidden or collapsed.
                bool total = f.Nivel < 0;
                // A row counts as open only if the result has it expanded and the view also had it
                // open. Without a view, only the result decides.
                bool abierta = f.Expandida && plegado.FilaAbierta(f.Ruta);
                // La sangría va en el estilo de la etiqueta, dos pasos por nivel.
                uint pasos = (uint)Math.Clamp(Math.Max(0, f.Nivel) * 2, 0, AnchoValor);
                var celdas = new List<Cell>
                {
                    Texto(1, fila, f.Etiqueta, total ? estilos.EtiquetaTotal : estilos.Etiqueta(pasos, abierta)),
                };
                var valores = r.Valores[i];
                // Values beyond the header's column count are ignored. A shorter array simply
                // leaves the remaining cells out of the row.
                for (int j = 0; j < valores.Length && j < totalCols; j++)
                {
                    // The value index runs measures fastest: j % medidas picks the measure and j /
                    // medidas picks the pivot column. With no measures the format falls back to
                    // N2.
                    var medida = r.Medidas.Count > 0 ? r.Medidas[j % medidas] : null;
                    var tipoCol = r.Columnas[j / medidas].Tipo;
                    // A total row or total column takes the total tone and a subtotal column takes
                    // the subtotal tone. Bold applies to totals, to open rows and to any
                    // non-normal column.
                    uint numero = estilos.Numero(
                        medida?.Formato ?? "N2",
                        total || tipoCol == PivotTipoColumna.Total ? Tono.Total
                            : tipoCol == PivotTipoColumna.Subtotal ? Tono.Sub
                            : Tono.Ninguno,
                        negrita: total || abierta || tipoCol != PivotTipoColumna.Normal);
                    // Null values still get an empty cell carrying the style, so fills and borders
                    // stay continuous across gaps.
                    celdas.Add(valores[j] is not null
                        ? Numero(2 + j, fila, valores[j]!.Value, numero)
                        : Vacia(2 + j, fila, numero));
                }
                var row = new Row { RowIndex = fila };
                if (!total && f.Nivel > 0)
                {
                    // Excel outline levels go from 0 to 7, so deeper levels are clamped to 7.
                    byte nivel = (byte)Math.Min(7, f.Nivel);
                    row.OutlineLevel = nivel;
                    maxNivel = Math.Max(maxNivel, nivel);
                }
                if (!total && !plegado.FilaVisible(f.Ruta))
                {
                    row.Hidden = true;
                }
                // Marks rows that have detail in the result but were closed in the view. With
                // SummaryBelow off, Excel places the expand button on this parent row, above its
                // children.
                if (!total && f.Expandida && !abierta)
                {
                    row.Collapsed = true;
                }
                row.Append(celdas);
                datos.Append(row);
                fila++;
            }

            // Filas/columnas congeladas en el título y en el encabezado dinámico.
            var vistaHoja = new SheetView { WorkbookViewId = 0, ShowGridLines = false };
            // Freezes column A and every row above the data. For example, a title, two header
            // lines, a blank row and two header rows put the data at row 7, so the split falls
            // after row 6 and scrolling starts at B7.
            vistaHoja.Pane = new Pane
            {
                HorizontalSplit = 1,
                VerticalSplit = inicioDatos - 1,
                TopLeftCell = Ref(2, inicioDatos),
                ActivePane = PaneValues.BottomRight,
                State = PaneStateValues.Frozen,
            };
            // SummaryBelow false puts row group buttons on the parent row above its detail.
            // SummaryRight true puts column group buttons on the column to the right of its
            // detail.
            var hojaXml = new Worksheet(
                new SheetProperties(new OutlineProperties { SummaryBelow = false, SummaryRight = true }),
                new SheetViews(vistaHoja));
            var columnas = new Columns(new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 1, Max = 1, Width = AnchoFilas, CustomWidth = true });
            byte maxNivelCol = 0;
            for (int j = 0; j < r.Columnas.Count && j * medidas < totalCols; j++)
            {
                var c = r.Columnas[j];
                // Column outline depth is the route length minus one, clamped to 0–7, and the
                // grand total stays at 0. For example, a two-element route gives level 1.
                byte nivelCol = (byte)(c.Tipo == PivotTipoColumna.Total
                    ? 0
                    : Math.Clamp(c.Ruta.Count - 1, 0, 7));
                maxNivelCol = Math.Max(maxNivelCol, nivelCol);
                // Each pivot column spans medidas Excel columns. With 2 measures, j = 1 covers
                // columns 4 to 5, because j = 0 covers columns 2 to 3.
                var col = new DocumentFormat.OpenXml.Spreadsheet.Column
                {
                    Min = (uint)(2 + j * medidas),
                    Max = (uint)(1 + Math.Min((j + 1) * medidas, totalCols)),
                    Width = AnchoValor,
                    CustomWidth = true,
                };
                if (nivelCol > 0) col.OutlineLevel = nivelCol;
                // Las columnas abajo del nivel visible nacen escondidas.
                if (c.Tipo != PivotTipoColumna.Total && !plegado.ColumnaVisible(c.Ruta))
                {
                    col.Hidden = true;
                }
                // Y la de los subtotales muestra el símbolo "+" cuando hay detalle cerrado.
                if (c.Tipo == PivotTipoColumna.Subtotal && !plegado.ColumnaAbierta(c.Ruta))
                {
                    col.Collapsed = true;
                }
                columnas.Append(col);
            }
            // The sheet's outline levels must reach the deepest row and column levels used, so
            // that Excel shows enough outline buttons.
            hojaXml.Append(new SheetFormatProperties
            {
                DefaultRowHeight = 15,
                OutlineLevelRow = maxNivel,
                OutlineLevelColumn = maxNivelCol,
            });
            // The append order follows the worksheet schema sequence: properties, views, format
            // properties, cols, sheetData, then mergeCells.
            hojaXml.Append(columnas);
            hojaXml.Append(datos);
            // An empty mergeCells element is left out entirely.
            if (combinadas.HasChildren) hojaXml.Append(combinadas);
            hoja.Worksheet = hojaXml;

            var estilosPart = libro.AddNewPart<WorkbookStylesPart>();
            estilosPart.Stylesheet = estilos.Construir();

            libro.Workbook.Append(new Sheets(new Sheet
            {
                Id = libro.GetIdOfPart(hoja),
                SheetId = 1,
                Name = "Cubo",
            }));
            libro.Workbook.Save();
        }
        return ms.ToArray();
    }

    private static void AgregarFila(SheetData datos, uint indice, List<Cell> celdas)
    {
        // Writes a row whose cells the caller has already put in column order.
        var fila = new Row { RowIndex = indice };
        fila.Append(celdas);
        datos.Append(fila);
    }

    /// <summary>
    /// El corte del drill que estaba abierto al exportar. Guarda las rutas de
    /// fila y de columna tal cual vienen del motor y las consulta por clave.
    /// </summary>
    private sealed class Plegado
    {
        /// <summary>
        /// All four sets stay null when there is no view. Otherwise they hold route keys from the
        /// view: rows other than totals, expanded rows, columns other than totals, and subtotal
        /// columns.
        /// </summary>
        private readonly HashSet<string>? _filas;
        private readonly HashSet<string>? _filasAbiertas;
        private readonly HashSet<string>? _columnas;
        private readonly HashSet<string>? _columnasAbiertas;

        public Plegado(PivotResultadoDTO? vista)
        {
            if (vista is null) return;

            // Ordinal comparison, so keys must match character for character.
            _filas = vista.Filas.Where(f => f.Nivel >= 0).Select(f => Clave(f.Ruta)).ToHashSet(StringComparer.Ordinal);
            _filasAbiertas = vista.Filas.Where(f => f.Nivel >= 0 && f.Expandida).Select(f => Clave(f.Ruta)).ToHashSet(StringComparer.Ordinal);
            _columnas = vista.Columnas.Where(c => c.Tipo != PivotTipoColumna.Total).Select(c => Clave(c.Ruta)).ToHashSet(StringComparer.Ordinal);
            _columnasAbiertas = vista.Columnas.Where(c => c.Tipo == PivotTipoColumna.Subtotal).Select(c => Clave(c.Ruta)).ToHashSet(StringComparer.Ordinal);
        }

        public bool FilaVisible(List<string> ruta) => _filas is null || _filas.Contains(Clave(ruta));
        public bool FilaAbierta(List<string> ruta) => _filasAbiertas is null || _filasAbiertas.Contains(Clave(ruta));
        public bool ColumnaVisible(List<string> ruta) => _columnas is null || _columnas.Contains(Clave(ruta));
        public bool ColumnaAbierta(List<string> ruta) => _columnasAbiertas is null || _columnasAbiertas.Contains(Clave(ruta));

        // Separador que no puede aparecer dentro de un valor de columna.
        private static string Clave(List<string> ruta) => string.Join('\u001F', ruta);
    }

    /// <summary>
    /// Selects the fill, and for totals also the top border, in Estilos.Numero.
    /// </summary>
    private enum Tono { Ninguno, Sub, Total }

    private sealed class Estilos
    {
        // Formatos numéricos propios y el entero integrado de Excel.
        private const uint NumFmtDecimal = 164;
        /// <summary>
        /// Built-in Excel format 3 is the integer with thousands separators. Custom formats use IDs
        /// 164 and above, because lower IDs are reserved for built-in formats.
        /// </summary>
        private const uint NumFmtEntero = 3;
        private const uint NumFmtPorcentaje = 165;
        private const uint NumFmtMoneda = 166;
        private const uint NumFmtPorcentajeValor = 167;

        /// <summary>
        /// The list position of each format is the StyleIndex that cells receive.
        /// </summary>
        private readonly List<DocumentFormat.OpenXml.Spreadsheet.CellFormat> _formatos;
        /// <summary>
        /// Maps a format's composite key to its index, so identical requests reuse one entry.
        /// </summary>
        private readonly Dictionary<string, uint> _indice;

        public uint Titulo { get; }
        public uint Subtitulo { get; }
        public uint Esquina { get; }
        public uint Encabezado { get; }
        public uint EncabezadoSub { get; }
        public uint EncabezadoTot { get; }
        public uint EtiquetaTotal { get; }

        public Estilos()
        {
            // Slot 0 holds the default format, so registered styles start at index 1.
            _formatos = new List<DocumentFormat.OpenXml.Spreadsheet.CellFormat> { new() };
            _indice = new Dictionary<string, uint>();

            // Font, fill and border numbers here are positions in the lists built by Construir.
            // Fonts are 0 normal, 1 bold, 2 large bold and 3 grey. Fills 2 to 4 are the header,
            // subtotal and total backgrounds.
            Titulo = Registrar(fuente: 2);
            Subtitulo = Registrar(fuente: 3);
            Esquina = Registrar(fuente: 1, relleno: 2, borde: 1,
                alineacion: new Alignment { Vertical = VerticalAlignmentValues.Bottom, WrapText = true });
            Encabezado = Registrar(fuente: 1, relleno: 2, borde: 1,
                alineacion: new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center, WrapText = true });
            EncabezadoSub = Registrar(fuente: 1, relleno: 3, borde: 1,
                alineacion: new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center, WrapText = true });
            EncabezadoTot = Registrar(fuente: 1, relleno: 4, borde: 1,
                alineacion: new Alignment { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center, WrapText = true });
            // La sangría de cada nivel se registra aparte, en Etiqueta.
            EtiquetaTotal = Registrar(fuente: 1, relleno: 4, borde: 2);
        }

        /// <summary>
        /// Etiqueta de fila con su sangría; las abiertas van en negrita sobre el
        /// fondo de subtotal.
        /// </summary>
        public uint Etiqueta(uint sangria, bool negrita) => Registrar(
            fuente: negrita ? 1u : 0u,
            relleno: negrita ? 3u : 0u,
            alineacion: new Alignment { Horizontal = HorizontalAlignmentValues.Left, Indent = sangria });

        /// <summary>
        /// Called once per value cell, but Registrar returns the existing index for repeated
        /// combinations.
        /// </summary>
        public uint Numero(string formato, Tono tono, bool negrita)
        {
            // Traduce el formato .NET de la medida al código numérico de Excel;
            // el porcentaje de análisis ya viene en el valor y solo lleva el signo.
            uint numFmt = formato == "#,##0.0' %'" ? NumFmtPorcentajeValor
                : formato.StartsWith('P') ? NumFmtPorcentaje
                : formato.StartsWith('C') ? NumFmtMoneda
                : formato == "N0" ? NumFmtEntero
                : NumFmtDecimal;
            return Registrar(
                fuente: negrita ? 1u : 0u,
                relleno: tono == Tono.Sub ? 3u : tono == Tono.Total ? 4u : 0u,
                borde: tono == Tono.Total ? 2u : 0u,
                numFmt: numFmt);
        }

        /// <summary>
        /// The key covers every argument, including each alignment attribute, so two requests that
        /// differ only in indent get separate formats.
        /// </summary>
        private uint Registrar(uint fuente = 0, uint relleno = 0, uint borde = 0, uint numFmt = 0,
            Alignment? alineacion = null)
        {
            string clave = $"{fuente}|{relleno}|{borde}|{numFmt}|{alineacion?.Horizontal?.Value}|{alineacion?.Vertical?.Value}|{alineacion?.Indent?.Value}|{alineacion?.WrapText?.Value}";
            if (_indice.TryGetValue(clave, out var existente)) return existente;

            var formato = new DocumentFormat.OpenXml.Spreadsheet.CellFormat
            {
                FontId = fuente,
                FillId = relleno,
                BorderId = borde,
                NumberFormatId = numFmt,
                ApplyFont = fuente > 0,
                ApplyFill = relleno > 0,
                ApplyBorder = borde > 0,
                ApplyNumberFormat = numFmt > 0,
            };
            if (alineacion is not null)
            {
                // Cloned so the stored format owns its own Alignment element.
                formato.Append(alineacion.CloneNode(true));
                formato.ApplyAlignment = true;
            }

            _formatos.Add(formato);
            // The returned index equals the format's position in the list, and Construir emits the
            // list in the same order.
            var id = (uint)(_formatos.Count - 1);
            _indice[clave] = id;
            return id;
        }

        public Stylesheet Construir()
        {
            // Excel requires the first two fills to be None and Gray125, so the custom fills start
            // at 2. The declared counts must match the number of children.
            return new Stylesheet
            {
                NumberingFormats = new NumberingFormats(
                    new NumberingFormat { NumberFormatId = NumFmtDecimal, FormatCode = "#,##0.00" },
                    new NumberingFormat { NumberFormatId = NumFmtPorcentaje, FormatCode = "0.0%" },
                    new NumberingFormat { NumberFormatId = NumFmtMoneda, FormatCode = "\"$ \"#,##0.00" },
                    new NumberingFormat { NumberFormatId = NumFmtPorcentajeValor, FormatCode = "#,##0.0\" %\"" })
                { Count = 4 },
                Fonts = new Fonts(
                    new Font(new FontSize { Val = 10 }, new FontName { Val = "Calibri" }),
                    new Font(new Bold(), new FontSize { Val = 10 }, new FontName { Val = "Calibri" }),
                    new Font(new Bold(), new FontSize { Val = 14 }, new FontName { Val = "Calibri" }),
                    new Font(new FontSize { Val = 10 }, new Color { Rgb = "FF666666" }, new FontName { Val = "Calibri" }))
                { Count = 4 },
                Fills = new Fills(
                    new Fill(new PatternFill { PatternType = PatternValues.None }),
                    new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                    Relleno("FFF1F3F5"),
                    Relleno("FFFDF3EA"),
                    Relleno("FFFBE3D0"))
                { Count = 5 },
                Borders = new Borders(
                    new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()),
                    new Border(new LeftBorder(), new RightBorder(), new TopBorder(),
                        new BottomBorder(new Color { Rgb = "FFD0D5DB" }) { Style = BorderStyleValues.Thin }, new DiagonalBorder()),
                    new Border(new LeftBorder(), new RightBorder(),
                        new TopBorder(new Color { Rgb = "FFE0A878" }) { Style = BorderStyleValues.Thin },
                        new BottomBorder(), new DiagonalBorder()))
                { Count = 3 },
                CellStyleFormats = new CellStyleFormats(new DocumentFormat.OpenXml.Spreadsheet.CellFormat()) { Count = 1 },
                CellFormats = new CellFormats(_formatos.Select(f => (DocumentFormat.OpenXml.Spreadsheet.CellFormat)f.CloneNode(true))) { Count = (uint)_formatos.Count },
            };
        }

        /// <summary>
        /// A solid fill shows its foreground color.
        /// </summary>
        internal static Fill Relleno(string argb)
            => new(new PatternFill(new ForegroundColor { Rgb = argb }) { PatternType = PatternValues.Solid });
    }

    /// <summary>
    /// Text is written as an inline string, so the workbook needs no shared string table. Preserve
    /// keeps leading and trailing spaces, and null text becomes empty.
    /// </summary>
    private static Cell Texto(int col, uint fila, string texto, uint estilo)
    {
        return new Cell
        {
            CellReference = Ref(col, fila),
            DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text(texto ?? "") { Space = SpaceProcessingModeValues.Preserve }),
            StyleIndex = estilo,
        };
    }

    /// <summary>
    /// The cell has no DataType, so Excel reads the value as a number.
    /// </summary>
    private static Cell Numero(int col, uint fila, double valor, uint estilo)
    {
        // "R" conserva el valor exacto, con punto decimal.
        return new Cell
        {
            CellReference = Ref(col, fila),
            CellValue = new CellValue(valor.ToString("R", CultureInfo.InvariantCulture)),
            StyleIndex = estilo,
        };
    }

    private static Cell Vacia(int col, uint fila, uint estilo)
        => new() { CellReference = Ref(col, fila), StyleIndex = estilo };

    /// <summary>
    /// Builds an A1 reference, for example column 2 of row 7 gives "B7".
    /// </summary>
    private static string Ref(int col, uint fila) => $"{Letras(col)}{fila.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Bijective base 26, where each step subtracts 1 before dividing. For example, 28 gives
    /// remainder 1 ('B'), then 1 gives remainder 0 ('A'), which yields "AB". Zero or negative input
    /// returns an empty string.
    /// </summary>
    private static string Letras(int col)
    {
        string letras = string.Empty;
        while (col > 0)
        {
            int resto = (col - 1) % 26;
            letras = (char)('A' + resto) + letras;
            col = (col - 1) / 26;
        }
        return letras;
    }

    /// <summary>
    /// Reads only the leading letters, so "AB7" gives 1·26 + 2 = 28. It expects uppercase letters,
    /// which is what Letras produces.
    /// </summary>
    private static int ColumnaDe(string referencia)
    {
        int col = 0;
        foreach (char c in referencia)
        {
            if (!char.IsLetter(c)) break;
            col = col * 26 + (c - 'A' + 1);
        }
        return col;
    }
}
