/*
 * Turns a Documento model into the bytes of a .docx package using the Open XML SDK. Generar
 * creates the package in a memory stream and adds the style, font, settings, numbering, header and
 * footer parts. It writes the opening title block through Encabezado, then hands each block in
 * order to one Armado instance, which turns it into paragraphs, tables or inline images. Armado
 * collects state while the body is built: the numbered lists it has started and an image counter.
 * For that reason the numbering part can only be created after every block has been added. Page
 * geometry is computed once in twips from millimetres and shared by the body builder, the header
 * and the footer. Parrafo and Corrida build every styled paragraph and run.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;
namespace SabioAPI.RalbeTia.Documentos;

/// <summary>Escribe un <see cref="Documento"/> como un .docx: el programa arma el Word con encabezado, pie, números de página y estilos.</summary>
public static class DocumentoWord
{
    /// <summary>
    /// Culture for the long Spanish date and for uppercasing the company name and figure labels, so
    /// month names and casing follow es-AR rules rather than whatever culture the server runs
    /// under.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Body font, named in the font table, in the default run properties and in the bullet symbol
    /// formatting.
    /// </summary>
    private const string Letra = "Calibri";
    /// <summary>
    /// Monospaced font used by the Codigo style and by inline code runs.
    /// </summary>
    private const string LetraFija = "Consolas";

    /// <summary>
    /// 1440 twips per inch divided by 25.4 mm per inch, about 56.69 twips per millimetre. For
    /// example, 20 mm becomes 1133.86, which Twips rounds to 1134.
    /// </summary>
    private const double TwipsPorMm = 1440.0 / 25.4;

    /// <summary>A partir de este ancho (twips) las cifras van de a cuatro por fila; debajo, de a dos.</summary>
    private const int AnchoAngosto = 8000;

    /// <summary>EMU por twip: 914400 por pulgada frente a 1440.</summary>
    private const long EmuPorTwip = 914400L / 1440L;

    /// <summary>Los IDs de las listas son fijos: los generados arrancan después de éstos.</summary>
    private const int AbstractoViñetas = 1;
    private const int AbstractoNumeros = 2;
    /// <summary>
    /// Numbering instance 1 is shared by every bullet item. Lista gives numbered lists ids from 2 +
    /// the count already registered, so they never reuse this id.
    /// </summary>
    private const int NumViñetas = 1;

    /// <summary>Escribe el documento en memoria, como un archivo .docx.</summary>
    public static byte[] Generar(Documento d)
    {
        // The stream must outlive the package. The inner using disposes the WordprocessingDocument
        // first, which writes all parts into ms, and only then does ToArray read the finished
        // bytes.
        using var ms = new MemoryStream();
        using (var word = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document, true))
        {
            var main = word.AddMainDocumentPart();
            main.Document = new W.Document(new W.Body());

            // Every Parrafo call references a style id, and Corridas references the Hyperlink
            // character style, so this styles part must define all of them.
            main.AddNewPart<StyleDefinitionsPart>().Styles = Estilos();

            // Declares both fonts the styles and runs refer to, with their family and pitch.
            var fuentes = main.AddNewPart<FontTablePart>();
            fuentes.Fonts = new Fonts(
                new Font(new FontFamily { Val = FontFamilyValues.Swiss }, new Pitch { Val = FontPitchValues.Variable }) { Name = Letra },
                new Font(new FontFamily { Val = FontFamilyValues.Modern }, new Pitch { Val = FontPitchValues.Fixed }) { Name = LetraFija });

            // Writes a single compatibility setting into the settings part, with its value passed
            // as a literal string.
            var preferencias = main.AddNewPart<DocumentSettingsPart>();
            preferencias.Settings = new W.Settings(new Compatibility(new CompatibilitySetting
            {
                Name = CompatSettingNameValues.CompatibilityMode,
                Val = "15",
                Uri = "http://schemas.microsoft.com/office/word"
            }));

            // The margin applies to the left, right and bottom edges, while the top gets 5 mm
            // more. For a 210 mm page with 20 mm margins: margen is 1134, headerDist is Twips(25)
            // = 1417, and anchoTexto is 11906 - 2268 = 9638.
            int margen = Twips(d.HojaFinal.MargenMm);
            int headerDist = Twips(d.HojaFinal.MargenMm + 5);
            int anchoTexto = Twips(d.AnchoMm) - 2 * margen;
            int altoTexto = Twips(d.AltoMm) - headerDist - margen;
            // Armado receives the text area so tables, figure bands and images can size themselves
            // to it.
            var armado = new Armado(main, anchoTexto, altoTexto);
            var cuerpo = main.Document.Body!;

            // The title block goes into the body before any content block, so it always opens the
            // document.
            Encabezado(cuerpo, d, armado);

            foreach (var bloque in d.Bloques)
                armado.Agregar(cuerpo, bloque);

            // Must run after the block loop, because Lista registers each numbered list in Armado
            // while blocks are added. Built any earlier, this part would lack those instances, and
            // numbered paragraphs would point at ids that are not defined.
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = armado.Numeracion();

            // Only Default header and footer references are added. When TitlePage is set below,
            // the first page uses its own first-page header and footer, which are not defined, so
            // the cover shows neither.
            var encabezado = main.AddNewPart<HeaderPart>();
            encabezado.Header = new W.Header(Cabecera(d, anchoTexto));
            var pie = main.AddNewPart<FooterPart>();
            pie.Footer = new W.Footer(Pie(d, anchoTexto));

            // SectionProperties has to be the body's last child, so it is appended after every
            // block. Header and footer distances are half the margin but at least 200 twips; a
            // margin of 1134 gives 567.
            var secciones = new SectionProperties(
                new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(encabezado) },
                new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(pie) },
                new PageSize { Width = (uint)Twips(d.AnchoMm), Height = (uint)Twips(d.AltoMm), Orient = d.Horizontal ? PageOrientationValues.Landscape : PageOrientationValues.Portrait },
                new PageMargin
                {
                    Top = headerDist, Bottom = margen, Left = (uint)margen, Right = (uint)margen,
                    Header = (uint)Math.Max(200, margen / 2), Footer = (uint)Math.Max(200, margen / 2), Gutter = 0
                });
            if (d.Portada) secciones.Append(new TitlePage());
            cuerpo.Append(secciones);

            // Package metadata. Creator falls back to a fixed name when Empresa is null, and
            // Created takes the local clock.
            word.PackageProperties.Title = d.Titulo;
            word.PackageProperties.Subject = d.Subtitulo;
            word.PackageProperties.Creator = d.Empresa ?? "MelvaZa";
            word.PackageProperties.Created = DateTime.Now;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Rounds to the nearest twip before truncating to int, so 25 mm gives 1417.3, which becomes
    /// 1417.
    /// </summary>
    private static int Twips(double mm) => (int)Math.Round(mm * TwipsPorMm);

    /// <summary>Con portada: empresa, título, subtítulo, fecha y salto de página; sin ella, el título y una línea con subtítulo y fecha.</summary>
    private static void Encabezado(W.Body cuerpo, Documento d, Armado armado)
    {
        // The quoted 'de' literals, combined with es-AR month names, give day, month name and year
        // in words.
        var fecha = d.Fecha.ToString("d 'de' MMMM 'de' yyyy", Ar);
        if (d.Portada)
        {
            // An empty paragraph with 3600 twips (2.5 inches) of space before it pushes the cover
            // text down the page.
            cuerpo.Append(new W.Paragraph(new W.ParagraphProperties(
                new SpacingBetweenLines { Before = "3600" })));
            // The company line appears only when Empresa has visible text. Its size of 22
            // half-points is 11 pt.
            if (!string.IsNullOrWhiteSpace(d.Empresa))
                cuerpo.Append(Parrafo("Subtitle", [Corrida(d.Empresa.ToUpper(Ar), color: "1F3A5F", negrita: true, tamano: 22)]));
            cuerpo.Append(Parrafo("Title", [Corrida(d.Titulo)]));
            if (!string.IsNullOrWhiteSpace(d.Subtitulo))
                cuerpo.Append(Parrafo("Subtitle", [Corrida(d.Subtitulo)]));
            cuerpo.Append(Parrafo("Subtitle", [Corrida(fecha, tamano: 20)]));
            // The page break ends the cover, so the first content block starts on a new page.
            cuerpo.Append(new W.Paragraph(new W.Run(new Break { Type = BreakValues.Page })));
        }
        else
        {
            cuerpo.Append(Parrafo("Title", [Corrida(d.Titulo)]));
            // The subtitle and date are joined by a middle dot; with no subtitle, only the date is
            // shown.
            string linea = !string.IsNullOrWhiteSpace(d.Subtitulo) ? d.Subtitulo + " · " + fecha : fecha;
            var bajo = Parrafo("Subtitle", [Corrida(linea)]);
            // ParagraphProperties is never null here, because Parrafo always creates it. The
            // border size is in eighths of a point (12 = 1.5 pt), and Space is in points.
            bajo.ParagraphProperties.ParagraphBorders = new ParagraphBorders
            {
                BottomBorder = new BottomBorder
                {
                    Val = BorderValues.Single, Size = 12, Color = "1F3A5F", Space = 8
                }
            };
            // 360 twips is 18 pt of space between the title block and the first content block.
            bajo.ParagraphProperties.SpacingBetweenLines = new SpacingBetweenLines { After = "360" };
            cuerpo.Append(bajo);
        }
    }

    /// <summary>Encabezado del texto: la empresa a la izquierda y el título del documento a la derecha, con una línea debajo.</summary>
    private static W.Paragraph Cabecera(Documento d, int anchoTexto)
    {
        // A right-aligned tab stop placed exactly at the text width makes whatever follows the tab
        // end flush with the right margin.
        var linea = new W.Paragraph(new W.ParagraphProperties
        {
            Tabs = new Tabs(new TabStop { Val = TabStopValues.Right, Position = anchoTexto }),
            ParagraphBorders = new ParagraphBorders
            {
                BottomBorder = new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "D9DEE5", Space = 4 }
            },
            SpacingBetweenLines = new SpacingBetweenLines { After = "0" }
        });
        // A null Empresa writes an empty run, so the tab still pushes the title to the right edge.
        linea.Append(Corrida(d.Empresa ?? string.Empty, color: "6B7280", negrita: true, tamano: 16));
        linea.Append(new W.Run(new TabChar()));
        linea.Append(Corrida(d.Titulo, color: "6B7280", tamano: 16));
        return linea;
    }

    /// <summary>Pie del texto: la fecha a la izquierda y el número de página a la derecha.</summary>
    private static W.Paragraph Pie(Documento d, int anchoTexto)
    {
        var linea = new W.Paragraph(new W.ParagraphProperties
        {
            Tabs = new Tabs(new TabStop { Val = TabStopValues.Right, Position = anchoTexto }),
            SpacingBetweenLines = new SpacingBetweenLines { After = "0" }
        });
        // Uses the invariant culture with a numeric pattern, so the footer date does not depend on
        // month names.
        linea.Append(Corrida(d.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), color: "6B7280", tamano: 16));
        linea.Append(new W.Run(new TabChar()));
        linea.Append(Corrida("Página ", color: "6B7280", tamano: 16));
        // PAGE and NUMPAGES are Word fields. The "1" runs are only the cached result, shown until
        // Word updates the fields.
        linea.Append(new SimpleField(Corrida("1", color: "6B7280", tamano: 16)) { Instruction = " PAGE " });
        linea.Append(Corrida(" de ", color: "6B7280", tamano: 16));
        linea.Append(new SimpleField(Corrida("1", color: "6B7280", tamano: 16)) { Instruction = " NUMPAGES " });
        return linea;
    }

    /// <summary>
    /// Always creates ParagraphProperties with the given style id. Callers rely on this to set
    /// borders, spacing or justification without null checks. The style id is not checked against
    /// Estilos.
    /// </summary>
    private static W.Paragraph Parrafo(string estilo, IEnumerable<OpenXmlElement> corridas)
    {
        var p = new W.Paragraph(new W.ParagraphProperties(new ParagraphStyleId { Val = estilo }));
        foreach (var c in corridas)
            p.Append(c);
        return p;
    }

    /// <summary>Cada salto de línea es un Break, para que los tramos de texto no pierdan sus saltos.</summary>
    private static W.Run Corrida(string texto, string? color = null, bool negrita = false, bool cursiva = false, int? tamano = null, bool fija = false, string? estilo = null)
    {
        // Properties are attached only when at least one of them was set, so plain runs carry no
        // empty rPr. Font sizes are in half-points, so tamano 16 is 8 pt.
        var props = new RunProperties();
        if (estilo != null) props.RunStyle = new RunStyle { Val = estilo };
        if (fija) props.RunFonts = new RunFonts { Ascii = LetraFija, HighAnsi = LetraFija, ComplexScript = LetraFija };
        if (negrita) props.Bold = new Bold();
        if (cursiva) props.Italic = new Italic();
        if (color != null) props.Color = new W.Color { Val = color };
        if (tamano != null)
        {
            props.FontSize = new FontSize { Val = tamano.Value.ToString(CultureInfo.InvariantCulture) };
            props.FontSizeComplexScript = new FontSizeComplexScript { Val = tamano.Value.ToString(CultureInfo.InvariantCulture) };
        }
        var run = new W.Run();
        if (props.HasChildren) run.Append(props);
        // The text is passed through DocumentoTexto.Limpio and then split on '\n'. For "a\nb" the
        // run holds Text "a", a Break and Text "b"; empty text yields one empty Text.
        string[] lineas = DocumentoTexto.Limpio(texto).Split('\n');
        for (int i = 0; i < lineas.Length; i++)
        {
            if (i > 0) run.Append(new Break());
            // Preserve keeps leading and trailing spaces that Word would otherwise drop.
            run.Append(new Text(lineas[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
        return run;
    }

    /// <summary>El cuerpo de texto: Calibri 10,5, interlineado 1,2 y 6 pt entre párrafos; más los estilos de títulos, listas, citas, código, notas y tablas.</summary>
    private static W.Styles Estilos()
    {
        // Values are in OOXML units: font size in half-points, spacing in twips, and Auto line
        // spacing in 240ths of a line. That is how 21, 120 and 288 give 10.5 pt, 6 pt and 1.2
        // lines.
        var styles = new W.Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle
                {
                    RunFonts = new RunFonts { Ascii = Letra, HighAnsi = Letra, ComplexScript = Letra, EastAsia = Letra },
                    Color = new W.Color { Val = "1F2937" },
                    FontSize = new FontSize { Val = "21" },
                    FontSizeComplexScript = new FontSizeComplexScript { Val = "21" },
                    Languages = new Languages { Val = "es-AR" }
                }),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle
                {
                    SpacingBetweenLines = new SpacingBetweenLines { After = "120", Line = "288", LineRule = LineSpacingRuleValues.Auto }
                })),
            new W.Style(
                new StyleName { Val = "Normal" },
                new PrimaryStyle())
            { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });

        // Title and Subtitle get no outline level. Heading1 to Heading4 get levels 0 to 3, and
        // Agregar builds "Heading" + Nivel, so a heading's Nivel must be 1 to 4 to match a style
        // defined here.
        styles.Append(Titulo("Title", "Title", 52, "111827", 0, 80));
        styles.Append(Titulo("Subtitle", "Subtitle", 24, "6B7280", 0, 120, negrita: false));
        styles.Append(Titulo("Heading1", "heading 1", 32, "1F3A5F", 400, 120, nivel: 0));
        styles.Append(Titulo("Heading2", "heading 2", 26, "111827", 280, 80, nivel: 1));
        styles.Append(Titulo("Heading3", "heading 3", 23, "374151", 220, 60, nivel: 2));
        styles.Append(Titulo("Heading4", "heading 4", 21, "374151", 180, 40, nivel: 3, cursiva: true));

        // ContextualSpacing drops the spacing between consecutive paragraphs of this style, so
        // list items sit tight. Lista then adds 160 twips after the last item.
        styles.Append(new W.Style(
            new StyleName { Val = "List Paragraph" },
            new BasedOn { Val = "Normal" },
            new UIPriority { Val = 34 },
            new PrimaryStyle())
        { Type = StyleValues.Paragraph, StyleId = "ListParagraph",
          StyleParagraphProperties = new StyleParagraphProperties
          {
              SpacingBetweenLines = new SpacingBetweenLines { After = "60" },
              ContextualSpacing = new ContextualSpacing()
          } });

        // Agregar repeats the same border and shading as direct formatting on each quote
        // paragraph.
        styles.Append(new W.Style(
            new StyleName { Val = "Destacado" },
            new BasedOn { Val = "Normal" },
            new PrimaryStyle())
        { Type = StyleValues.Paragraph, StyleId = "Cita",
          StyleParagraphProperties = new StyleParagraphProperties
          {
              ParagraphBorders = new ParagraphBorders
              {
                  LeftBorder = new LeftBorder { Val = BorderValues.Single, Size = 24, Color = "1F3A5F", Space = 10 }
              },
              Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F2F5F9" },
              SpacingBetweenLines = new SpacingBetweenLines { Before = "60", After = "60" },
              Indentation = new Indentation { Left = "240", Right = "240" }
          } });

        // Single line spacing (240) and 9 pt monospace text on a shaded background; a whole code
        // block lives in one paragraph.
        styles.Append(new W.Style(
            new StyleName { Val = "Código" },
            new BasedOn { Val = "Normal" },
            new PrimaryStyle())
        { Type = StyleValues.Paragraph, StyleId = "Codigo",
          StyleParagraphProperties = new StyleParagraphProperties
          {
              Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F3F4F6" },
              SpacingBetweenLines = new SpacingBetweenLines { After = "120", Line = "240", LineRule = LineSpacingRuleValues.Auto }
          },
          StyleRunProperties = new StyleRunProperties
          {
              RunFonts = new RunFonts { Ascii = LetraFija, HighAnsi = LetraFija, ComplexScript = LetraFija },
              FontSize = new FontSize { Val = "18" },
              FontSizeComplexScript = new FontSizeComplexScript { Val = "18" }
          } });

        // 8.5 pt italic, used for notes under tables and images.
        styles.Append(new W.Style(
            new StyleName { Val = "Nota" },
            new BasedOn { Val = "Normal" },
            new PrimaryStyle())
        { Type = StyleValues.Paragraph, StyleId = "Nota",
          StyleParagraphProperties = new StyleParagraphProperties
          {
              SpacingBetweenLines = new SpacingBetweenLines { Before = "60", After = "200" }
          },
          StyleRunProperties = new StyleRunProperties
          {
              Italic = new Italic(),
              Color = new W.Color { Val = "6B7280" },
              FontSize = new FontSize { Val = "17" },
              FontSizeComplexScript = new FontSizeComplexScript { Val = "17" }
          } });

        // KeepNext keeps a table or figure title on the same page as the content that follows it.
        styles.Append(new W.Style(
            new StyleName { Val = "Título de tabla" },
            new BasedOn { Val = "Normal" },
            new PrimaryStyle())
        { Type = StyleValues.Paragraph, StyleId = "TituloDeTabla",
          StyleParagraphProperties = new StyleParagraphProperties
          {
              KeepNext = new KeepNext(),
              SpacingBetweenLines = new SpacingBetweenLines { Before = "200", After = "80" }
          },
          StyleRunProperties = new StyleRunProperties
          {
              Bold = new Bold(),
              Color = new W.Color { Val = "111827" }
          } });

        // No space after and 1.05 line spacing (252/240), to keep table rows and figure tiles
        // compact.
        styles.Append(new W.Style(
            new StyleName { Val = "Texto de tabla" },
            new BasedOn { Val = "Normal" },
            new PrimaryStyle())
        { Type = StyleValues.Paragraph, StyleId = "TextoDeTabla",
          StyleParagraphProperties = new StyleParagraphProperties
          {
              SpacingBetweenLines = new SpacingBetweenLines { After = "0", Line = "252", LineRule = LineSpacingRuleValues.Auto }
          },
          StyleRunProperties = new StyleRunProperties
          {
              FontSize = new FontSize { Val = "18" },
              FontSizeComplexScript = new FontSizeComplexScript { Val = "18" }
          } });

        // Character style applied to link runs by Corridas.
        styles.Append(new W.Style(
            new StyleName { Val = "Hyperlink" },
            new UIPriority { Val = 99 })
        { Type = StyleValues.Character, StyleId = "Hyperlink",
          StyleRunProperties = new StyleRunProperties
          {
              Color = new W.Color { Val = "2563EB" },
              Underline = new Underline { Val = UnderlineValues.Single }
          } });

        return styles;
    }

    /// <summary>
    /// KeepNext and KeepLines keep a heading whole and on the same page as the next paragraph.
    /// Outline headings get UI priority 9, the others 10. The tamano value is in half-points, so 52
    /// is 26 pt.
    /// </summary>
    private static W.Style Titulo(string id, string nombre, int tamano, string color, int antes, int despues, int? nivel = null, bool negrita = true, bool cursiva = false)
    {
        var parrafo = new StyleParagraphProperties
        {
            KeepNext = new KeepNext(),
            KeepLines = new KeepLines(),
            SpacingBetweenLines = new SpacingBetweenLines
            {
                Before = antes.ToString(CultureInfo.InvariantCulture),
                After = despues.ToString(CultureInfo.InvariantCulture),
                Line = "240",
                LineRule = LineSpacingRuleValues.Auto
            }
        };
        if (nivel != null) parrafo.OutlineLevel = new OutlineLevel { Val = nivel.Value };

        var texto = new StyleRunProperties { Color = new W.Color { Val = color }, FontSize = new FontSize { Val = tamano.ToString(CultureInfo.InvariantCulture) }, FontSizeComplexScript = new FontSizeComplexScript { Val = tamano.ToString(CultureInfo.InvariantCulture) } };
        if (negrita) texto.Bold = new Bold();
        if (cursiva) texto.Italic = new Italic();

        return new W.Style(
            new StyleName { Val = nombre },
            new BasedOn { Val = "Normal" },
            new NextParagraphStyle { Val = "Normal" },
            new UIPriority { Val = nivel == null ? 10 : 9 },
            new PrimaryStyle())
        { Type = StyleValues.Paragraph, StyleId = id, StyleParagraphProperties = parrafo, StyleRunProperties = texto };
    }

    /// <summary>Cada columna pesa lo más largo entre su celda más larga de las primeras 200 filas y la palabra más larga de su encabezado, acotado entre 5 y 42; el ancho total se reparte según esos pesos.</summary>
    internal static int[] AnchosDeColumna(TablaDoc t, int total)
    {
        // Example with total 9000: weights 30, 12 and 42 sum to 84 and give widths 3214, 1285 and
        // 4500. Truncation can leave the total a few twips short. An empty header counts as 0 + 2.
        // Every weight is at least 5, so suma is positive whenever there are columns.
        int n = t.Encabezados.Count;
        var pesos = new double[n];
        for (int col = 0; col < n; col++)
        {
            // Scans at most 200 rows, reading each cell's text through
            // DocumentoMarkdown.TextoPlano. Rows missing this column count as 0, and
            // DefaultIfEmpty covers a table with no rows.
            int cuerpo = t.Filas.Take(200)
                .Select(f => col < f.Count ? DocumentoMarkdown.TextoPlano(f[col]).Length : 0)
                .DefaultIfEmpty(0).Max();
            int cabecera = t.Encabezados[col].Split(' ').Max(p => p.Length) + 2;
            pesos[col] = Math.Clamp(Math.Max(cuerpo, cabecera), 5, 42);
        }
        double suma = pesos.Sum();
        return pesos.Select(p => (int)(total * p / suma)).ToArray();
    }

    /// <summary>
    /// Holds the state for one Generar call: the main part for adding hyperlink and image
    /// relationships, the text area in twips, the numbered lists started so far, and a counter that
    /// gives each image a distinct drawing id.
    /// </summary>
    private sealed class Armado
    {
        private MainDocumentPart _main;
        private readonly int _anchoTexto;
        private readonly int _altoTexto;
        /// <summary>
        /// Each entry pairs a numbering instance id with the list's first number. Numeracion turns
        /// every entry into an instance.
        /// </summary>
        private readonly List<(int numId, int inicio)> _numeradas = new();
        /// <summary>
        /// Incremented before use, so the first image gets id 1.
        /// </summary>
        private uint _imagenes;

        public Armado(MainDocumentPart main, int anchoTexto, int altoTexto)
        {
            _main = main;
            _anchoTexto = anchoTexto;
            _altoTexto = altoTexto;
        }

        public void Agregar(W.Body cuerpo, BloqueDoc bloque)
        {
            // Dispatches on the block's runtime type. A block whose type has no case appends
            // nothing.
            switch (bloque)
            {
                case TituloDoc h:
                    cuerpo.Append(Parrafo("Heading" + h.Nivel, Corridas(h.Texto)));
                    break;
                case ParrafoDoc p:
                    cuerpo.Append(Parrafo("Normal", Corridas(p.Texto)));
                    break;
                case ListaDoc l:
                    Lista(cuerpo, l);
                    break;
                case CitaDoc c:
                    foreach (var pp in c.Parrafos)
                    {
                        // Each paragraph of the quote becomes its own Cita paragraph, so the left
                        // bar and shading run continuously down the quote.
                        var cita = Parrafo("Cita", Corridas(pp));
                        cita.ParagraphProperties.ParagraphBorders = new ParagraphBorders
                        {
                            LeftBorder = new LeftBorder { Val = BorderValues.Single, Size = 24, Color = "1F3A5F", Space = 10 }
                        };
                        cita.ParagraphProperties.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "F2F5F9" };
                        cuerpo.Append(cita);
                    }
                    break;
                case CodigoDoc c:
                    // The code block is one run, and Corrida turns its newlines into Break
                    // elements, so the whole block stays one shaded paragraph.
                    cuerpo.Append(Parrafo("Codigo", [Corrida(c.Texto)]));
                    break;
                case SeparadorDoc:
                    // The rule is the bottom border of an empty paragraph; 240 twips after it
                    // separate it from the next block.
                    cuerpo.Append(new W.Paragraph(new W.ParagraphProperties(
                        new ParagraphBorders
                        {
                            BottomBorder = new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "D9DEE5", Space = 1 }
                        },
                        new SpacingBetweenLines { After = "240" })));
                    break;
                case SaltoDePaginaDoc:
                    cuerpo.Append(new W.Paragraph(new W.Run(new Break { Type = BreakValues.Page })));
                    break;
                case TablaDoc t:
                    Tabla(cuerpo, t);
                    break;
                case CifrasDoc c:
                    Cifras(cuerpo, c);
                    break;
                case GraficoDoc g:
                    Grafico(cuerpo, g);
                    break;
            }
        }

        /// <summary>Cada tramo se escribe con su formato: negrita, cursiva, código o enlace.</summary>
        private IEnumerable<OpenXmlElement> Corridas(IEnumerable<Tramo> tramos, string? color = null, bool negrita = false)
        {
            // Lazy iterator: hyperlink relationships are added to _main only when the sequence is
            // enumerated, which happens when Parrafo appends the runs.
            foreach (var t in tramos)
            {
                // Only absolute URIs become links. Relative or unparsable links fall through to a
                // plain run with the same text.
                if (t.Link != null && Uri.TryCreate(t.Link, UriKind.Absolute, out var url))
                {
                    var rel = _main.AddHyperlinkRelationship(url, true);
                    yield return new Hyperlink(Corrida(t.Texto, negrita: t.Negrita || negrita, cursiva: t.Cursiva, estilo: "Hyperlink")) { Id = rel.Id };
                }
                else yield return Corrida(t.Texto, color: t.Codigo ? "9F1239" : color, negrita: t.Negrita || negrita, cursiva: t.Cursiva, fija: t.Codigo);
            }
        }

        /// <summary>Las viñetas comparten una sola numeración; cada lista numerada usa una propia, que arranca en su primer número.</summary>
        private void Lista(W.Body cuerpo, ListaDoc l)
        {
            // The numbering id is assigned lazily at the first numbered item, once per list. All
            // numbered items of one list share an instance and keep counting, and the next list
            // starts again at its own Inicio. The first such list gets id 2, the next 3.
            int? numId = null;
            foreach (var item in l.Items)
            {
                int id;
                if (item.Numerado)
                {
                    if (numId == null)
                    {
                        numId = 2 + _numeradas.Count;
                        _numeradas.Add((numId.Value, l.Inicio));
                    }
                    id = numId.Value;
                }
                else id = NumViñetas;

                // item.Nivel selects the level inside the abstract definition; Abstracto defines
                // three levels, 0 to 2.
                var p = Parrafo("ListParagraph", Corridas(item.Texto));
                p.ParagraphProperties.NumberingProperties = new NumberingProperties
                {
                    NumberingLevelReference = new NumberingLevelReference { Val = item.Nivel },
                    NumberingId = new NumberingId { Val = id }
                };
                cuerpo.Append(p);
            }
            // Adds 160 twips after the final list paragraph, since contextual spacing leaves the
            // list's end with almost no gap.
            if (cuerpo.LastChild is W.Paragraph ultimo)
                ultimo.ParagraphProperties.SpacingBetweenLines = new SpacingBetweenLines { After = "160" };
        }

        public W.Numbering Numeracion()
        {
            // Both abstract definitions have three levels. Bullets use three symbols; numbers go
            // decimal "1.", lower letter "a)" and lower roman "i.". The literal 1 equals
            // AbstractoViñetas.
            var numbering = new W.Numbering(
                Abstracto(AbstractoViñetas, ("•", NumberFormatValues.Bullet), ("◦", NumberFormatValues.Bullet), ("▪", NumberFormatValues.Bullet)),
                Abstracto(AbstractoNumeros, ("%1.", NumberFormatValues.Decimal), ("%2)", NumberFormatValues.LowerLetter), ("%3.", NumberFormatValues.LowerRoman)),
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = NumViñetas });
            // Each numbered list gets its own instance over the shared numbered definition, with a
            // start override on level 0 only; Inicio 5 makes the first item read "5.".
            foreach (var (id, inicio) in _numeradas)
                numbering.Append(new NumberingInstance(
                    new AbstractNumId { Val = AbstractoNumeros },
                    new LevelOverride(new StartOverrideNumberingValue { Val = inicio }) { LevelIndex = 0 })
                { NumberID = id });
            return numbering;
        }

        private static AbstractNum Abstracto(int id, params (string texto, NumberFormatValues formato)[] niveles)
        {
            var abstracto = new AbstractNum(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel }) { AbstractNumberId = id };
            for (int n = 0; n < niveles.Length; n++)
            {
                // The indent grows by 360 twips per level (360, 720, 1080). The 360 hanging indent
                // places each marker 360 twips left of its text, so level 0 markers sit at the
                // margin.
                int sangria = 360 * (n + 1);
                abstracto.Append(new W.Level
                {
                    LevelIndex = n,
                    StartNumberingValue = new StartNumberingValue { Val = 1 },
                    NumberingFormat = new NumberingFormat { Val = niveles[n].formato },
                    LevelText = new LevelText { Val = niveles[n].texto },
                    LevelJustification = new LevelJustification { Val = LevelJustificationValues.Left },
                    PreviousParagraphProperties = new PreviousParagraphProperties { Indentation = new Indentation { Left = sangria.ToString(CultureInfo.InvariantCulture), Hanging = "360" } },
                    NumberingSymbolRunProperties = niveles[n].formato == NumberFormatValues.Bullet
                        ? new NumberingSymbolRunProperties { RunFonts = new RunFonts { Ascii = Letra, HighAnsi = Letra }, Color = new W.Color { Val = "1F3A5F" } }
                        : null
                });
            }
            return abstracto;
        }

        private void Tabla(W.Body cuerpo, TablaDoc t)
        {
            if (!string.IsNullOrWhiteSpace(t.Titulo))
                cuerpo.Append(Parrafo("TituloDeTabla", [Corrida(t.Titulo)]));

            // The header count fixes the column count. Extra cells in a row are ignored and
            // missing ones become empty. Alineaciones is indexed by column, so it needs at least
            // cols entries. Text is 9 pt up to 6 columns, 8 pt for 7 or 8, and 7.5 pt beyond.
            int cols = t.Encabezados.Count;
            int[] anchos = DocumentoWord.AnchosDeColumna(t, _anchoTexto);
            int tamano = cols <= 6 ? 18 : cols <= 8 ? 16 : 15;

            // Fixed layout at the full text width makes Word use the grid widths from
            // AnchosDeColumna. There are no outer borders except a bottom rule, plus thin lines
            // between rows.
            var tabla = new W.Table(new TableProperties
            {
                TableWidth = new TableWidth { Width = _anchoTexto.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
                TableBorders = new TableBorders
                {
                    TopBorder = new TopBorder { Val = BorderValues.Nil },
                    LeftBorder = new LeftBorder { Val = BorderValues.Nil },
                    RightBorder = new RightBorder { Val = BorderValues.Nil },
                    BottomBorder = new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "D9DEE5" },
                    InsideHorizontalBorder = new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "D9DEE5" },
                    InsideVerticalBorder = new InsideVerticalBorder { Val = BorderValues.Nil }
                },
                TableLayout = new TableLayout { Type = TableLayoutValues.Fixed },
                TableCellMarginDefault = new TableCellMarginDefault
                {
                    TopMargin = new TopMargin { Width = "50", Type = TableWidthUnitValues.Dxa },
                    BottomMargin = new BottomMargin { Width = "50", Type = TableWidthUnitValues.Dxa },
                    TableCellLeftMargin = new TableCellLeftMargin { Width = 90, Type = TableWidthValues.Dxa },
                    TableCellRightMargin = new TableCellRightMargin { Width = 90, Type = TableWidthValues.Dxa }
                }
            });
            tabla.Append(new TableGrid(anchos.Select(a => new GridColumn { Width = a.ToString(CultureInfo.InvariantCulture) })));

            // TableHeader repeats this row at the top of each page the table spans. CantSplit
            // stops any row from breaking across pages.
            var cabecera = new TableRow(new TableRowProperties(new TableHeader(), new CantSplit()));
            for (int i = 0; i < cols; i++)
                cabecera.Append(Celda(anchos[i], t.Alineaciones[i], "1F3A5F", [Corrida(t.Encabezados[i], color: "FFFFFF", negrita: true, tamano: tamano)]));
            tabla.Append(cabecera);

            for (int f = 0; f < t.Filas.Count; f++)
            {
                // ElementAtOrDefault tolerates a Tonos list shorter than the rows. The resolved
                // color, which may be null, is applied only to right-aligned cells. Rows at odd
                // indexes (the second, fourth, and so on) get a light fill.
                string? tono = EstiloDoc.DelTono(t.Tonos.ElementAtOrDefault(f));
                var fila = new TableRow(new TableRowProperties(new CantSplit()));
                for (int c = 0; c < cols; c++)
                {
                    var tramos = c < t.Filas[f].Count ? t.Filas[f][c] : Array.Empty<Tramo>();
                    bool derecha = t.Alineaciones[c] == Alineacion.Derecha;
                    fila.Append(Celda(anchos[c], t.Alineaciones[c], f % 2 == 1 ? "F8FAFC" : null,
                        Corridas(tramos, color: derecha ? tono : null).Select(x => ConTamano(x, tamano))));
                }
                tabla.Append(fila);
            }

            // The totals row is bold and shaded, with a top border on each cell.
            // TableCellProperties is never null because Celda always sets it.
            if (t.Totales is { } totales)
            {
                var fila = new TableRow(new TableRowProperties(new CantSplit()));
                for (int c = 0; c < cols; c++)
                {
                    var celda = Celda(anchos[c], t.Alineaciones[c], "F2F5F9",
                        Corridas(c < totales.Count ? totales[c] : Array.Empty<Tramo>(), negrita: true).Select(x => ConTamano(x, tamano)));
                    celda.TableCellProperties!.TableCellBorders = new TableCellBorders
                    {
                        TopBorder = new TopBorder { Val = BorderValues.Single, Size = 8, Color = "1F3A5F" }
                    };
                    fila.Append(celda);
                }
                tabla.Append(fila);
            }

            cuerpo.Append(tabla);
            // The table is always followed by a paragraph: the note when there is one, or
            // otherwise an empty paragraph with 120 twips after it as spacing.
            cuerpo.Append(!string.IsNullOrWhiteSpace(t.Nota)
                ? Parrafo("Nota", [Corrida(t.Nota)])
                : new W.Paragraph(new W.ParagraphProperties(new SpacingBetweenLines { After = "120" })));
        }

        private static OpenXmlElement ConTamano(OpenXmlElement e, int tamano)
        {
            // Handles either a bare run or an element such as a Hyperlink wrapping runs. Missing
            // RunProperties are prepended, because rPr must be a run's first child.
            var corridas = e is W.Run run ? [run] : e.Descendants<W.Run>();
            foreach (var c in corridas)
            {
                var props = c.RunProperties ?? c.PrependChild(new RunProperties());
                props.FontSize = new FontSize { Val = tamano.ToString(CultureInfo.InvariantCulture) };
                props.FontSizeComplexScript = new FontSizeComplexScript { Val = tamano.ToString(CultureInfo.InvariantCulture) };
            }
            return e;
        }

        private static W.TableCell Celda(int ancho, Alineacion alineacion, string? fondo, IEnumerable<OpenXmlElement> corridas)
        {
            // Content is centered vertically, and shading is added only when a fill is given. Any
            // alignment other than Centro or Derecha is justified left.
            var props = new TableCellProperties
            {
                TableCellWidth = new TableCellWidth { Width = ancho.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
                TableCellVerticalAlignment = new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }
            };
            if (fondo != null)
                props.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = fondo };

            var texto = Parrafo("TextoDeTabla", corridas);
            texto.ParagraphProperties.Justification = new Justification
            {
                Val = alineacion switch
                {
                    Alineacion.Centro => JustificationValues.Center,
                    Alineacion.Derecha => JustificationValues.Right,
                    _ => JustificationValues.Left
                }
            };
            return new W.TableCell(props, texto);
        }

        /// <summary>Una banda de métricas: las cifras van en filas de hasta cuatro columnas (dos en hojas angostas), con la etiqueta chica arriba y el valor grande abajo.</summary>
        private void Cifras(W.Body cuerpo, CifrasDoc c)
        {
            if (!string.IsNullOrWhiteSpace(c.Titulo))
                cuerpo.Append(Parrafo("TituloDeTabla", [Corrida(c.Titulo)]));

            // With text width 9638, which is at least 8000, four tiles fit per row; 6 figures give
            // 4 columns of 2409 twips in two rows, the second with 2 filled and 2 blank white
            // cells. Three figures give just 3 columns.
            int por = _anchoTexto >= AnchoAngosto ? 4 : 2;
            int columnas = Math.Min(por, c.Items.Count);
            int ancho = _anchoTexto / columnas;

            var tabla = new W.Table(new TableProperties
            {
                TableWidth = new TableWidth { Width = _anchoTexto.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
                TableLayout = new TableLayout { Type = TableLayoutValues.Fixed },
                TableBorders = new TableBorders
                {
                    TopBorder = new TopBorder { Val = BorderValues.Nil },
                    LeftBorder = new LeftBorder { Val = BorderValues.Nil },
                    RightBorder = new RightBorder { Val = BorderValues.Nil },
                    BottomBorder = new BottomBorder { Val = BorderValues.Nil },
                    InsideHorizontalBorder = new InsideHorizontalBorder { Val = BorderValues.Single, Size = 36, Color = "FFFFFF" },
                    InsideVerticalBorder = new InsideVerticalBorder { Val = BorderValues.Single, Size = 36, Color = "FFFFFF" }
                },
                TableCellMarginDefault = new TableCellMarginDefault
                {
                    TopMargin = new TopMargin { Width = "120", Type = TableWidthUnitValues.Dxa },
                    BottomMargin = new BottomMargin { Width = "120", Type = TableWidthUnitValues.Dxa },
                    TableCellLeftMargin = new TableCellLeftMargin { Width = 160, Type = TableWidthValues.Dxa },
                    TableCellRightMargin = new TableCellRightMargin { Width = 160, Type = TableWidthValues.Dxa }
                }
            });
            tabla.Append(new TableGrid(Enumerable.Range(0, columnas).Select(_ => new GridColumn { Width = ancho.ToString(CultureInfo.InvariantCulture) })));

            foreach (var fila in c.Items.Chunk(columnas))
            {
                var r = new TableRow(new TableRowProperties(new CantSplit()));
                for (int i = 0; i < columnas; i++)
                {
                    var celda = new W.TableCell(new TableCellProperties
                    {
                        TableCellWidth = new TableCellWidth { Width = ancho.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
                        Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = i < fila.Length ? "F2F5F9" : "FFFFFF" }
                    });
                    if (i < fila.Length)
                    {
                        var cifra = fila[i];
                        celda.Append(Sin(Parrafo("TextoDeTabla", [Corrida(cifra.Etiqueta.ToUpper(Ar), color: "6B7280", negrita: true, tamano: 15)])));
                        // Values of up to 13 characters are set at 17 pt, and longer ones at 14
                        // pt, so long values fit the tile.
                        celda.Append(Sin(Parrafo("TextoDeTabla", [Corrida(cifra.Valor, color: "111827", negrita: true, tamano: cifra.Valor.Length <= 13 ? 34 : 28)])));
                        if (!string.IsNullOrWhiteSpace(cifra.Detalle))
                            celda.Append(Sin(Parrafo("TextoDeTabla", [Corrida(cifra.Detalle, color: EstiloDoc.DelTono(cifra.Tono) ?? "6B7280", tamano: 16)])));
                    }
                    else celda.Append(new W.Paragraph());
                    r.Append(celda);
                }
                tabla.Append(r);
            }

            cuerpo.Append(tabla);
            cuerpo.Append(new W.Paragraph(new W.ParagraphProperties(new SpacingBetweenLines { After = "60" })));
        }

        private static W.Paragraph Sin(W.Paragraph p)
        {
            // ParagraphProperties always exists because Parrafo creates it. 20 twips (1 pt) after
            // keeps label, value and detail stacked tightly.
            p.ParagraphProperties!.SpacingBetweenLines = new SpacingBetweenLines { After = "20" };
            return p;
        }

        private void Grafico(W.Body cuerpo, GraficoDoc g)
        {
            if (!string.IsNullOrWhiteSpace(g.Titulo))
                cuerpo.Append(Parrafo("TituloDeTabla", [Corrida(g.Titulo)]));

            // The PNG bytes go into a new image part, and its relationship id is what the Blip
            // embeds below.
            var imagen = _main.AddImagePart(ImagePartType.Png);
            using (var datos = new MemoryStream(g.Png))
                imagen.FeedData(datos);
            string rel = _main.GetIdOfPart(imagen);

            // One twip is 635 EMU. AnchoMaxPt in points times 20 gives twips. Height follows the
            // pixel aspect ratio, and Math.Max guards against a zero width. Example: 9638 twips is
            // 6,120,130 EMU; an 800×600 px image gets 4,590,097 EMU of height.
            long ancho = _anchoTexto * EmuPorTwip;
            if (g.AnchoMaxPt is { } maxPt)
                ancho = Math.Min(ancho, (long)(maxPt * 20) * EmuPorTwip);
            long alto = ancho * g.AltoPx / Math.Max(1, g.AnchoPx);
            long altoMax = _altoTexto * EmuPorTwip * 2 / 3;
            // If the image would be taller than two thirds of the text height, both sides are
            // scaled by the same factor, keeping the aspect ratio.
            if (alto > altoMax)
            {
                ancho = ancho * altoMax / alto;
                alto = altoMax;
            }

            // Each drawing in a document needs its own DocProperties id, so the counter gives 1,
            // 2, 3 and so on.
            uint id = ++_imagenes;
            var dibujo = new W.Drawing(
                new DW.Inline(
                    new DW.Extent { Cx = ancho, Cy = alto },
                    new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                    new DW.DocProperties { Id = id, Name = "Gráfico " + id },
                    new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                    new A.Graphic(
                        new A.GraphicData(
                            new PIC.Picture(
                                new PIC.NonVisualPictureProperties(
                                    new PIC.NonVisualDrawingProperties { Id = 0U, Name = "grafico" + id + ".png" },
                                    new PIC.NonVisualPictureDrawingProperties()),
                                new PIC.BlipFill(new A.Blip { Embed = rel }, new A.Stretch(new A.FillRectangle())),
                                new PIC.ShapeProperties(
                                    new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = ancho, Cy = alto }),
                                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
                { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });

            // The image is centered. KeepNext is set only when a note follows, so the image and
            // its note stay on the same page.
            cuerpo.Append(new W.Paragraph(
                new W.ParagraphProperties
                {
                    KeepNext = !string.IsNullOrWhiteSpace(g.Nota) ? new KeepNext() : null,
                    Justification = new Justification { Val = JustificationValues.Center }
                },
                new W.Run(dibujo)));

            if (!string.IsNullOrWhiteSpace(g.Nota))
                cuerpo.Append(Parrafo("Nota", [Corrida(g.Nota)]));
        }
    }
}
