/*
 * Turns a Documento made of typed blocks into PDF bytes with iTextSharp, and also returns how many
 * pages the result has. Generar takes a process-wide lock and builds a new Armado for each call.
 * Armado writes the heading, then each block in order, and looks one block ahead so a title is
 * kept with what follows it. Marco is attached as the writer's page event and draws the running
 * header and footer on every page except a cover. It fills a shared template with the total page
 * count only when the document closes. Both classes use the same Letras, loaded once, so fonts and
 * character substitution stay the same across the whole file.
 */
using Comunes;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SabioAPI.RalbeTia.Documentos
{
    /// <summary>Documento a PDF.</summary>
    /// <remarks>
    /// Usa las letras del sistema que encuentre, embebidas. Si no hay ninguna, van las estándar Helvetica y Courier,
    /// y entonces lo que no está en la letra se cambia por su equivalente corriente antes de escribirlo.
    /// </remarks>
    public static class DocumentoPdf
    {
        /// <summary>
        /// Spanish (Argentina) culture, used for the long date on the heading and for upper-casing
        /// the company name and figure labels.
        /// </summary>
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        // Un documento a la vez en todo el proceso.
        private static readonly object Candado = new object();

        // Las letras se cargan una sola vez.
        private static readonly Lazy<Letras> Fuentes = new(Cargar);

        // En orden de preferencia: Segoe UI y Arial en Windows, Arial en macOS, y Liberation Sans y DejaVu Sans en
        // Linux. Se toma la primera familia cuya letra normal existe.
        private static readonly string[][] Familias =
        [
            [@"C:\Windows\Fonts\segoeui.ttf", @"C:\Windows\Fonts\segoeuib.ttf", @"C:\Windows\Fonts\segoeuii.ttf", @"C:\Windows\Fonts\segoeuiz.ttf"],
            [@"C:\Windows\Fonts\arial.ttf", @"C:\Windows\Fonts\arialbd.ttf", @"C:\Windows\Fonts\ariali.ttf", @"C:\Windows\Fonts\arialbi.ttf"],
            ["/System/Library/Fonts/Supplemental/Arial.ttf", "/System/Library/Fonts/Supplemental/Arial Bold.ttf", "/System/Library/Fonts/Supplemental/Arial Italic.ttf", "/System/Library/Fonts/Supplemental/Arial Bold Italic.ttf"],
            ["/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Italic.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-BoldItalic.ttf"],
            ["/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Oblique.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-BoldOblique.ttf"],
        ];

        /// <summary>
        /// Monospaced fonts, checked in order; the first one that exists is embedded, and if none
        /// exists Courier is used instead.
        /// </summary>
        private static readonly string[] FamiliasFijas =
        [
            @"C:\Windows\Fonts\consola.ttf", @"C:\Windows\Fonts\cour.ttf",
            "/System/Library/Fonts/Supplemental/Courier New.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf", "/usr/share/fonts/truetype/liberation/LiberationMono-Regular.ttf",
        ];

        /// <summary>Las letras que va a usar el PDF y si están embebidas.</summary>
        private sealed record Letras(BaseFont Normal, BaseFont Negrita, BaseFont Cursiva, BaseFont NegritaCursiva, BaseFont Fija, bool Embebidas);

        /// <summary>Las del sistema que se encuentren; si no hay ninguna, las estándar Helvetica y Courier. Una sola vez.</summary>
        private static Letras Cargar()
        {
            // Any exception while reading a font file is caught and logged, and the standard
            // non-embedded fonts below are used.
            try
            {
                // A family is picked only by whether its regular file exists, so familia stays
                // null when no listed regular file is found.
                string[]? familia = Familias.FirstOrDefault(f => File.Exists(f[0]));
                // Si falta una variante, va la normal de la misma familia.
                BaseFont Variante(int i) => BaseFont.CreateFont(File.Exists(familia![i]) ? familia[i] : familia[0], BaseFont.IDENTITY_H, true);

                // When no family is found, control skips this block and reaches the standard fonts
                // without logging anything.
                if (familia is not null)
                {
                    // Passing File.Exists as the predicate picks the first monospaced path that is
                    // present on disk.
                    string? fija = FamiliasFijas.FirstOrDefault(File.Exists);
                    // Identity-H encoding with embedding set to true puts the glyphs into the PDF,
                    // so Embebidas is true here and Texto leaves characters unchanged.
                    return new Letras(
                        Variante(0), Variante(1), Variante(2), Variante(3),
                        fija is not null ? BaseFont.CreateFont(fija, BaseFont.IDENTITY_H, true) : BaseFont.CreateFont(BaseFont.COURIER, BaseFont.CP1252, false),
                        true);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the method then falls through to the
                // standard fonts.
                MyLogger.logger.Warning("Documentos PDF: no se pudo cargar la letra del sistema, va Helvetica: " + e.Message);
            }

            // These standard fonts use CP1252 and are not embedded, so Embebidas is false and
            // Texto replaces arrows and comparison signs with ASCII.
            return new Letras(
                BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false),
                BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false),
                BaseFont.CreateFont(BaseFont.HELVETICA_OBLIQUE, BaseFont.CP1252, false),
                BaseFont.CreateFont(BaseFont.HELVETICA_BOLDOBLIQUE, BaseFont.CP1252, false),
                BaseFont.CreateFont(BaseFont.COURIER, BaseFont.CP1252, false),
                false);
        }

        /// <summary>El PDF y la cantidad de páginas.</summary>
        public static (byte[] Datos, int Paginas) Generar(Documento d)
        {
            // Reading Fuentes.Value inside the lock makes the first caller load the fonts; every
            // later call reuses the same Letras.
            lock (Candado) return new Armado(d, Fuentes.Value).Generar();
        }

        // 72 puntos por pulgada; 25,4 mm la pulgada.
        private static float Pt(double mm) => (float)(mm * 72 / 25.4);

        /// <summary>
        /// Reads the first six characters as three two-digit hex pairs for red, green and blue; for
        /// example, "1F2937" gives 31, 41, 55.
        /// </summary>
        private static iTextSharp.text.BaseColor Color(string hex) => new(
            int.Parse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

        /// <summary>
        /// Builds one document per instance. It holds the iTextSharp Document and writer, the
        /// lookahead block and the outline state, and it also serves Marco with Letra and Texto.
        /// </summary>
        private sealed class Armado
        {
            private readonly Document _doc;
            /// <summary>
            /// Assigned only in Generar; the constructor leaves it null, so any method that uses it
            /// must run after Generar has started.
            /// </summary>
            private PdfWriter _writer = null!;
            /// <summary>
            /// Most recent level-1 outline entry; later level-2 titles are nested under it.
            /// </summary>
            private PdfOutline? _ultimaSeccion;
            /// <summary>
            /// The block after the one being written, or null for the last block; Titulo reads it
            /// to reserve room.
            /// </summary>
            private BloqueDoc? _siguiente;
            /// <summary>
            /// Counter used to build unique local destination names s1, s2, … in the order titles
            /// appear.
            /// </summary>
            private int _titulos;
            private Documento d;
            private Letras letras;

            public Armado(Documento d, Letras letras)
            {
                this.d = d;
                this.letras = letras;
                // Page size and margins come from millimetres; for example, 210 × 297 mm gives
                // about 595.3 × 841.9 pt.
                _doc = new Document(
                    new Rectangle(Pt(d.AnchoMm), Pt(d.AltoMm)),
                    Pt(d.HojaFinal.MargenMm), Pt(d.HojaFinal.MargenMm),
                    Pt(d.HojaFinal.MargenMm) + 10,  // El margen superior deja lugar al encabezado de la hoja.
                    Pt(d.HojaFinal.MargenMm));
            }

            /// <summary>
            /// Width between the left and right margins, in points; charts and the figure grid use
            /// it.
            /// </summary>
            private float AnchoUtil => _doc.PageSize.Width - _doc.LeftMargin - _doc.RightMargin;

            public (byte[] Datos, int Paginas) Generar()
            {
                using var ms = new MemoryStream();
                // The writer must be attached before Open, which writes into ms.
                _writer = PdfWriter.GetInstance(_doc, ms);
                var marco = new Marco(d, letras, this);
                // Set before Open so Marco's OnOpenDocument runs and creates the page-count
                // template before the first page ends.
                _writer.PageEvent = marco;
                // Only titles of level 1 or 2 create bookmarks, so the bookmarks panel is
                // requested only when at least one exists.
                if (d.Bloques.Any(b => b is TituloDoc { Nivel: <= 2 }))
                {
                    // Al abrirlo abre también el panel de marcadores con los títulos.
                    _writer.ViewerPreferences = PdfWriter.PageModeUseOutlines;
                }

                // Metadata is added before Open; a subject is written only when the subtitle has
                // text.
                _doc.AddTitle(Texto(d.Titulo));
                if (!string.IsNullOrWhiteSpace(d.Subtitulo)) _doc.AddSubject(Texto(d.Subtitulo));
                _doc.AddAuthor(Texto(d.Empresa ?? ""));
                _doc.AddCreator("MelvaZa");
                _doc.AddCreationDate();

                _doc.Open();
                // The heading always comes first; with a cover it ends by starting a new page.
                Encabezado();
                for (var i = 0; i < d.Bloques.Count; i++)
                {
                    // Sets the lookahead before each Agregar call, so Titulo can see the block
                    // that comes after it.
                    _siguiente = i + 1 < d.Bloques.Count ? d.Bloques[i + 1] : null;
                    Agregar(d.Bloques[i]);
                }
                _doc.Close();

                // The bytes are read after Close, once the whole file has been written.
                // Marco.Paginas then holds the number of the last page ended.
                return (ms.ToArray(), marco.Paginas);
            }

            /// <summary>El texto limpio; si las letras no están embebidas, lo que no traen se cambia por otro carácter.</summary>
            public string Texto(string s)
            {
                // Cleaning always happens; substitution only follows when the fonts are the
                // non-embedded standard ones.
                s = DocumentoTexto.Limpio(s);
                if (letras.Embebidas) return s;
                return s
                    .Replace("→", "->").Replace("←", "<-")
                    .Replace("≥", ">=").Replace("≤", "<=").Replace("≈", "~")
                    .Replace("◦", "-").Replace("▪", "-").Replace("−", "-");
            }

            /// <summary>Una de las cuatro letras (normal, negrita, cursiva y las dos juntas) a un tamaño, un color y un estilo.</summary>
            /// <remarks>Con <paramref name="fija"/> va la letra de ancho fijo.</remarks>
            public iTextSharp.text.Font Letra(float tamano, bool negrita = false, bool cursiva = false,
                string color = "1F2937", bool fija = false, bool subrayada = false)
            {
                // Fija takes precedence over bold and italic, so a monospaced letter is never bold
                // or italic.
                var bf = fija ? letras.Fija
                    : negrita && cursiva ? letras.NegritaCursiva
                    : negrita ? letras.Negrita
                    : cursiva ? letras.Cursiva
                    : letras.Normal;
                // Underline is the only style flag set here; bold and italic come from the chosen
                // base font, not from a style bit.
                return new iTextSharp.text.Font(bf, tamano,
                    subrayada ? iTextSharp.text.Font.UNDERLINE : iTextSharp.text.Font.NORMAL, Color(color));
            }

            /// <summary>Un texto compuesto de tramos, que son las negritas, cursivas, códigos y enlaces de dentro de cada parte.</summary>
            private Phrase Frase(IEnumerable<Tramo> tramos, float tamano, string color = "1F2937", bool negrita = false)
            {
                // Line spacing is 1.42 times the size; for example, size 10 gives 14.2 pt.
                var f = new Phrase { Leading = tamano * 1.42f };
                foreach (var t in tramos)
                {
                    var txt = Texto(t.Texto);
                    // Pieces that end up empty after Texto are skipped, so they add no empty
                    // chunk.
                    if (txt.Length == 0) continue;
                    if (t.Link is not null)
                    {
                        // A link keeps its own bold and italic, adds the caller's bold, and is
                        // always underlined in a fixed link color, ignoring the color argument.
                        f.Add(new Anchor(txt, Letra(tamano, t.Negrita || negrita, t.Cursiva, "2563EB", false, true))
                        {
                            Reference = t.Link
                        });
                    }
                    else if (t.Codigo)
                    {
                        // Code pieces use the monospaced font at 92% of the size (10 becomes 9.2)
                        // in a fixed color, and ignore bold, italic and color.
                        f.Add(new Chunk(txt, Letra(tamano * 0.92f, false, false, "9F1239", true)));
                    }
                    else
                    {
                        f.Add(new Chunk(txt, Letra(tamano, t.Negrita || negrita, t.Cursiva, color)));
                    }
                }
                return f;
            }

            private Paragraph Parrafo(Phrase frase, float antes = 0, float despues = 6, int alineacion = Element.ALIGN_LEFT)
            {
                var p = new Paragraph(frase) { SpacingBefore = antes, SpacingAfter = despues, Alignment = alineacion };
                // A fixed leading of 0 plus a multiplier of 1.42 makes line spacing follow the
                // largest font on each line.
                p.SetLeading(0, 1.42f);
                return p;
            }

            /// <summary>Si no entra <paramref name="alto"/> en lo que queda de la página, se pasa a otra antes de escribir.</summary>
            private void LugarPara(float alto)
            {
                // Room left is the current vertical position minus the bottom margin; if it is
                // smaller than alto, a new page starts.
                if (_writer.GetVerticalPosition(false) - _doc.BottomMargin < alto) _doc.NewPage();
            }

            /// <summary>El título de la hoja: en portada, grande y en una hoja aparte.</summary>
            private void Encabezado()
            {
                // Long date with a spelled-out month name, formatted with the Argentine culture.
                var fecha = d.Fecha.ToString("d 'de' MMMM 'de' yyyy", Ar);
                if (d.Portada)
                {
                    // A one-space paragraph whose space-before is 24% of the page height pushes
                    // the cover text down the page.
                    _doc.Add(new Paragraph(" ") { SpacingBefore = _doc.PageSize.Height * 0.24f });
                    if (!string.IsNullOrWhiteSpace(d.Empresa))
                    {
                        _doc.Add(Parrafo(new Phrase(Texto(d.Empresa!.ToUpper(Ar)), Letra(11, true, color: "1F3A5F")),
                            0, 10));
                    }
                    _doc.Add(Parrafo(new Phrase(Texto(d.Titulo), Letra(30, true, color: "111827")), 0, 8));
                    if (!string.IsNullOrWhiteSpace(d.Subtitulo))
                        _doc.Add(Parrafo(new Phrase(Texto(d.Subtitulo!), Letra(14, color: "6B7280")), 0, 14));
                    _doc.Add(Barra(72));
                    _doc.Add(Parrafo(new Phrase(fecha, Letra(11, color: "6B7280")), 10, 6));
                    // The cover takes a page of its own; Marco skips the header and footer on page
                    // 1 when Portada is set.
                    _doc.NewPage();
                    return;
                }

                _doc.Add(Parrafo(new Phrase(Texto(d.Titulo), Letra(22, true, color: "111827")), 0, 2));
                // Without a cover the subtitle and date share one line, joined by a middle dot;
                // without a subtitle only the date is shown.
                var linea = string.IsNullOrWhiteSpace(d.Subtitulo) ? fecha : d.Subtitulo + " · " + fecha;
                _doc.Add(Parrafo(new Phrase(Texto(linea), Letra(10.5f, color: "6B7280")), 0, 8));
                var barra = Barra(48);
                barra.SpacingAfter = 16;
                _doc.Add(barra);
            }

            /// <summary>La raya azul finita que separa el título del cuerpo.</summary>
            private static PdfPTable Barra(float ancho)
            {
                // A fixed-width, one-cell table aligned left; its 3 pt filled cell draws the bar.
                var t = new PdfPTable(1) { TotalWidth = ancho, LockedWidth = true, HorizontalAlignment = Element.ALIGN_LEFT };
                t.AddCell(new PdfPCell { FixedHeight = 3, Border = 0, BackgroundColor = Color("1F3A5F") });
                return t;
            }

            /// <summary>
            /// Block types not listed below are ignored and produce no output.
            /// </summary>
            private void Agregar(BloqueDoc bloque)
            {
                switch (bloque)
                {
                    case TituloDoc t: Titulo(t); break;
                    case ParrafoDoc p: _doc.Add(Parrafo(Frase(p.Texto, 10), 0, 6)); break;
                    case ListaDoc l: Lista(l); break;
                    // A quote is a boxed set of paragraphs with a side bar, each paragraph
                    // followed by 3 pt.
                    case CitaDoc c: Recuadro(c.Parrafos.Select(p => Parrafo(Frase(p, 10, "111827"), 0, 3)).ToList(), "F2F5F9", "1F3A5F"); break;
                    case CodigoDoc c:
                        {
                            // Code text is one paragraph in 8.5 pt monospaced type with tighter
                            // 1.30 leading, boxed without a side bar.
                            var p = new Paragraph(new Phrase(Texto(c.Texto), Letra(8.5f, false, false, "1F2937", true))) { };
                            p.SetLeading(0, 1.30f);
                            Recuadro([p], "F3F4F6", null);
                            break;
                        }
                    case SeparadorDoc:
                        {
                            var s = new PdfPTable(1) { WidthPercentage = 100, SpacingBefore = 4, SpacingAfter = 12 };
                            // A full-width, 1 pt-high cell with only a 0.6 pt bottom border draws
                            // the rule.
                            s.AddCell(new PdfPCell { FixedHeight = 1, Border = PdfPCell.BOTTOM_BORDER, BorderWidthBottom = 0.6f, BorderColorBottom = Color("D9DEE5") });
                            _doc.Add(s);
                            break;
                        }
                    case SaltoDePaginaDoc: _doc.NewPage(); break;
                    case TablaDoc t: Tabla(t); break;
                    case CifrasDoc c: Cifras(c); break;
                    case GraficoDoc g: Grafico(g); break;
                }
            }

            /// <summary>Un título con un destino local y, hasta el nivel 2, un marcador que apunta a él.</summary>
            private void Titulo(TituloDoc t)
            {
                // Levels above 3 (and any other value) share the smallest style; only level 4 is
                // italic, below.
                var (tamano, color, antes, despues) = t.Nivel switch
                {
                    1 => (16f, "1F3A5F", 16f, 6f),
                    2 => (13f, "111827", 12f, 4f),
                    3 => (11.5f, "374151", 10f, 3f),
                    _ => (10.5f, "374151", 8f, 2f),
                };
                // Si no entra junto con el comienzo de lo que sigue (un gráfico o el arranque de una tabla o de
                // unas cifras), el título pasa a la página siguiente.
                var reserva = _siguiente switch { GraficoDoc g => Math.Min(AnchoDe(g) * g.AltoPx / Math.Max(1, g.AnchoPx), 420f), TablaDoc or CifrasDoc => 60f, _ => 0f };
                // For example, a level-1 title followed by a chart 450 pt wide with 600 × 300 px
                // source gives a reserve of 225, so 16·2+70+225 = 327 pt must fit or the title
                // moves to a new page.
                LugarPara(tamano * 2 + 70 + reserva);

                var texto = Texto(DocumentoMarkdown.TextoPlano(t.Texto));
                // Every title gets a destination, even those that get no bookmark.
                var destino = "s" + (++_titulos);
                var marca = new Chunk(texto, Letra(tamano, true, t.Nivel == 4, color));
                marca.SetLocalDestination(destino);
                var h = new iTextSharp.text.Paragraph(marca)
                { SpacingBefore = antes, SpacingAfter = despues };
                h.SetLeading(0, 1.20f);
                _doc.Add(h);

                // Empty titles and levels 3 and up are only anchors; they add no bookmark entry.
                if (t.Nivel > 2 || texto.Length == 0) return;
                // A level-2 title with no earlier level-1 title is attached to the root, next to
                // level-1 entries.
                var padre = t.Nivel == 1 || _ultimaSeccion is null ? _writer.DirectContent.RootOutline : _ultimaSeccion;
                var punto = new PdfOutline(padre, PdfAction.GotoLocalPage(destino, false), texto);
                // Only level-1 entries become parents; a level-2 entry never replaces
                // _ultimaSeccion.
                if (t.Nivel == 1) _ultimaSeccion = punto;
            }

            private void Lista(ListaDoc l)
            {
                // One counter per level 0–2; level 0 starts at Inicio−1, so the first top item
                // gets the number Inicio.
                var cuenta = new[] { l.Inicio - 1, 0, 0 };
                for (var i = 0; i < l.Items.Count; i++)
                {
                    var item = l.Items[i];
                    // Incrementing a level resets all deeper counters, so each new top item
                    // restarts its sub-items at a) and i.
                    cuenta[item.Nivel]++;
                    for (var j = item.Nivel + 1; j < cuenta.Length; j++) cuenta[j] = 0;
                    // Numbered items use 3. at level 0, letters at level 1 (the 27th wraps back to
                    // a)), and Romano at level 2; bulleted items use a different symbol at each
                    // level.
                    var marca = !item.Numerado ? (item.Nivel == 0 ? "•" : item.Nivel == 1 ? "–" : "·")
                        : item.Nivel == 0 ? cuenta[0] + "."
                        : item.Nivel == 1 ? (char)('a' + (cuenta[1] - 1) % 26) + ")"
                        : Romano(cuenta[2]) + ".";
                    // The indent grows 16 pt per level, plus 4 when numbered; the negative
                    // first-line indent pulls the marker back into the margin.
                    var sangria = 16 + 16 * item.Nivel + (item.Numerado ? 4 : 0);
                    var p = new Paragraph
                    {
                        IndentationLeft = sangria,
                        FirstLineIndent = item.Numerado ? -16 : -11,
                        SpacingAfter = 3
                    };
                    p.SetLeading(0, 1.42f);
                    p.Add(new Chunk(Texto(marca) + " ", Letra(10, item.Numerado, false, "1F3A5F")));
                    p.Add(Frase(item.Texto, 10));
                    // Only the last item gets extra space after it, which separates the list from
                    // the next block.
                    if (i == l.Items.Count - 1) p.SpacingAfter = 8;
                    _doc.Add(p);
                }
            }

            /// <summary>
            /// Numbers from 1 to 10 become lowercase Roman numerals; any other value is written as
            /// a plain decimal, for example 11 stays "11".
            /// </summary>
            private static string Romano(int n) => n switch { 1 => "i", 2 => "ii", 3 => "iii", 4 => "iv", 5 => "v", 6 => "vi", 7 => "vii", 8 => "viii", 9 => "ix", 10 => "x", _ => n.ToString(CultureInfo.InvariantCulture) };

            /// <summary>Un recuadro de una celda: el fondo de color o, si hay barra, una raya vertical al costado.</summary>
            private void Recuadro(IReadOnlyList<IElement> contenido, string fondo, string? barra)
            {
                // The box is a full-width table with one cell; the elements go into the cell, so
                // they flow as separate paragraphs.
                var t = new PdfPTable(1) { WidthPercentage = 100, SpacingBefore = 4, SpacingAfter = 10 };
                var c = new PdfPCell
                {
                    BackgroundColor = Color(fondo),
                    Border = barra is null ? PdfPCell.NO_BORDER : PdfPCell.LEFT_BORDER,
                    PaddingTop = 7,
                    PaddingBottom = 9,
                    PaddingLeft = 12,
                    PaddingRight = 10,
                };
                if (barra is not null)
                {
                    c.BorderWidthLeft = 3f;
                    c.BorderColorLeft = Color(barra);
                }
                // Elements are added in the order given, in composite mode, so each paragraph
                // keeps its own spacing and leading.
                foreach (var el in contenido) c.AddElement(el);
                t.AddCell(c);
                _doc.Add(t);
            }

            private void Tabla(TablaDoc t)
            {
                // The header count sets the number of columns; rows and totals are read only up to
                // that many cells.
                var col = t.Encabezados.Count;
                // Más columnas, menos letra.
                var letra = col > 8 ? 7f : col > 6 ? 8f : 8.5f;
                if (!string.IsNullOrWhiteSpace(t.Titulo))
                {
                    LugarPara(90);
                    _doc.Add(new Paragraph(new Phrase(Texto(t.Titulo), Letra(10.5f, true, false, "111827"))) { SpacingBefore = 6, SpacingAfter = 5 });
                }

                // HeaderRows repeats the header row on each page; with SplitLate off, a row that
                // does not fit is split on the current page instead of being moved whole.
                var pdf = new PdfPTable(col)
                {
                    WidthPercentage = 100,
                    HeaderRows = 1,      // Se repite al cortarse en varias páginas.
                    SplitLate = false,
                    SpacingBefore = 4,
                    SpacingAfter = string.IsNullOrWhiteSpace(t.Nota) ? 12 : 3,
                };
                // Relative widths come from DocumentoWord on a scale of 1000; each is raised to at
                // least 1, so no column has zero width.
                pdf.SetWidths(DocumentoWord.AnchosDeColumna(t, 1000).Select(a => (float)Math.Max(a, 1)).ToArray());

                for (var c = 0; c < col; c++)
                {
                    pdf.AddCell(new PdfPCell(new Phrase(Texto(t.Encabezados[c]), Letra(letra, true, false, "FFFFFF")))
                    {
                        BackgroundColor = Color("1F3A5F"), Border = PdfPCell.NO_BORDER,
                        HorizontalAlignment = Alinear(t.Alineaciones[c]), VerticalAlignment = Element.ALIGN_MIDDLE,
                        PaddingTop = 5, PaddingBottom = 6, PaddingLeft = 5, PaddingRight = 5,
                    });
                }

                for (var f = 0; f < t.Filas.Count; f++)
                {
                    // A missing tone for row f gives the default value, which DelTono turns into
                    // the row's color or null.
                    var tono = EstiloDoc.DelTono(t.Tonos.ElementAtOrDefault(f));
                    for (var c = 0; c < col; c++)
                    {
                        var numero = t.Alineaciones[c] == Alineacion.Derecha;
                        // Short rows are padded with empty cells, so every row still has exactly
                        // col cells.
                        var tramos = c < t.Filas[f].Count ? t.Filas[f][c] : (IReadOnlyList<Tramo>)[];
                        // Only right-aligned columns take the row's tone color; even-numbered rows
                        // (f = 1, 3, …) get a background fill.
                        pdf.AddCell(Celda(Frase(tramos, letra, numero && tono is not null ? tono : "1F2937"), t.Alineaciones[c], f % 2 == 1 ? "F8FAFC" : null));
                    }
                }
                // The totals row gets a bold, fixed color, a fill and a 1 pt top rule instead of
                // the bottom rule; short totals are padded like rows.
                var totales = t.Totales;
                if (totales is not null)
                {
                    for (var c = 0; c < col; c++)
                    {
                        var tramos = c < totales.Count ? totales[c] : (IReadOnlyList<Tramo>)[];
                        var celda = Celda(Frase(tramos, letra, "111827", true), t.Alineaciones[c], "F2F5F9");
                        celda.Border = PdfPCell.TOP_BORDER;
                        celda.BorderWidthTop = 1f;
                        celda.BorderColorTop = Color("1F3A5F");
                        pdf.AddCell(celda);
                    }
                }
                _doc.Add(pdf);

                // When there is a note, the table keeps only 3 pt after it and the note adds its
                // own 10 pt.
                if (!string.IsNullOrWhiteSpace(t.Nota))
                    _doc.Add(Parrafo(new Phrase(Texto(t.Nota), Letra(8, false, true, "6B7280")), 0, 10));
            }

            private static int Alinear(Alineacion a) => a switch
            {
                Alineacion.Centro => Element.ALIGN_CENTER,
                Alineacion.Derecha => Element.ALIGN_RIGHT,
                _ => Element.ALIGN_LEFT,
            };

            private static PdfPCell Celda(Phrase frase, Alineacion alineacion, string? fondo)
            {
                var c = new PdfPCell(frase)
                {
                    Border = PdfPCell.BOTTOM_BORDER,
                    BorderWidthBottom = 0.5f,
                    BorderColorBottom = Color("D9DEE5"),
                    HorizontalAlignment = Alinear(alineacion),
                    VerticalAlignment = Element.ALIGN_MIDDLE,
                    PaddingTop = 4, PaddingBottom = 5, PaddingLeft = 5, PaddingRight = 5,
                };
                if (fondo is not null) c.BackgroundColor = Color(fondo);
                return c;
            }

            private void Cifras(CifrasDoc c)
            {
                if (!string.IsNullOrWhiteSpace(c.Titulo))
                {
                    LugarPara(110);
                    _doc.Add(new Paragraph(new Phrase(Texto(c.Titulo), Letra(10.5f, true, false, "111827"))) { SpacingBefore = 6, SpacingAfter = 5 });
                }
                // Two figures per row when the usable width is below 400 pt, otherwise four, but
                // never more than there are items.
                var cuantos = Math.Min(AnchoUtil < 400 ? 2 : 4, c.Items.Count);
                var t = new PdfPTable(cuantos) { WidthPercentage = 100, SpacingBefore = 2, SpacingAfter = 12 };
                // Chunk splits the items into rows of cuantos; for example, 5 items at 4 per row
                // gives rows of 4 and 1.
                foreach (var fila in c.Items.Chunk(cuantos))
                {
                    for (var i = 0; i < cuantos; i++)
                    {
                        // Entre recuadro y recuadro queda aire, fijo en los cuatro lados: huecos parejos.
                        var cel = new PdfPCell { Border = 15, BorderWidth = 3, BorderColor = iTextSharp.text.BaseColor.White, PaddingTop = 8, PaddingBottom = 10, PaddingLeft = 10, PaddingRight = 8 };
                        // Slots past the end of the last row stay as empty cells with no fill, so
                        // the grid keeps equal columns.
                        if (i < fila.Length)
                        {
                            var item = fila[i];
                            cel.BackgroundColor = Color("F2F5F9");
                            cel.AddElement(new Paragraph(new Phrase(Texto(item.Etiqueta.ToUpper(Ar)), Letra(7.5f, true, false, "6B7280"))) { SpacingAfter = 2 });
                            // Values longer than 13 characters drop from 16 to 13.5 pt so they fit
                            // in the box.
                            cel.AddElement(new Paragraph(new Phrase(Texto(item.Valor), Letra(item.Valor.Length > 13 ? 13.5f : 16, true, color: "111827"))) { SpacingAfter = 1 });
                            if (!string.IsNullOrWhiteSpace(item.Detalle))
                                cel.AddElement(new Paragraph(new Phrase(Texto(item.Detalle), Letra(8.5f, false, false, EstiloDoc.DelTono(item.Tono) ?? "6B7280"))));
                        }
                        t.AddCell(cel);
                    }
                }
                _doc.Add(t);
            }

            /// <summary>El ancho de un gráfico: el que pidió, sin pasar del ancho útil de la hoja.</summary>
            private float AnchoDe(GraficoDoc g) => Math.Min(AnchoUtil, g.AnchoMaxPt ?? AnchoUtil);

            private void Grafico(GraficoDoc g)
            {
                var ancho = AnchoDe(g);
                // The height keeps the image's pixel aspect ratio; Math.Max(1, …) prevents
                // dividing by zero when AnchoPx is 0.
                var alto = ancho * g.AltoPx / Math.Max(1, g.AnchoPx);
                // A chart may take at most two thirds of the page height between the top and
                // bottom margins.
                var altoMax = (_doc.PageSize.Height - _doc.TopMargin - _doc.BottomMargin) * 0.66f;
                if (alto > altoMax)
                {
                    // Todo lo que no entra a lo alto pasa a escala también a lo ancho, no se estira.
                    ancho *= altoMax / alto;
                    alto = altoMax;
                }
                // Room is checked for the chart plus its title, so a title never ends up alone at
                // the bottom of a page.
                LugarPara(alto + (string.IsNullOrWhiteSpace(g.Titulo) ? 10 : 30));
                if (!string.IsNullOrWhiteSpace(g.Titulo))
                    _doc.Add(new Paragraph(new Phrase(Texto(g.Titulo), Letra(10.5f, true, false, "111827"))) { SpacingBefore = 6, SpacingAfter = 4 });
                var img = Image.GetInstance(g.Png!);
                // ScaleToFit keeps the aspect ratio inside the computed box, and Alignment centers
                // the image.
                img.ScaleToFit(ancho, alto);
                img.Alignment = Element.ALIGN_CENTER;
                // With a note, only 2 pt is left below the image and the note paragraph adds its
                // own spacing.
                img.SpacingAfter = string.IsNullOrWhiteSpace(g.Nota) ? 10 : 2;
                _doc.Add(img);
                if (!string.IsNullOrWhiteSpace(g.Nota))
                    _doc.Add(Parrafo(new Phrase(Texto(g.Nota), Letra(8, false, true, "6B7280")), 0, 10));
            }
        }

        /// <summary>Encabezado y pie de página, página por página.</summary>
        private sealed class Marco : PdfPageEventHelper
        {
            /// <summary>
            /// Draws the header and footer on each page using the same fonts and text cleaning as
            /// Armado, and counts the pages.
            /// </summary>
            private Documento d;
            private Letras letras;
            private Armado armado;
            /// <summary>
            /// Created when the document opens; every footer places this one template, and its text
            /// is written only at close.
            /// </summary>
            private PdfTemplate _total = null!;
            /// <summary>
            /// Updated on every page end, so after Close it holds the last page number, which is
            /// the total.
            /// </summary>
            public int Paginas { get; private set; }

            public Marco(Documento d, Letras letras, Armado armado)
            {
                this.d = d;
                this.letras = letras;
                this.armado = armado;
            }

            public override void OnOpenDocument(PdfWriter writer, Document document)
            {
                // 30 × 14 pt is the area reserved for the total-pages number at the end of each
                // footer.
                _total = writer.DirectContent.CreateTemplate(30, 14);
            }

            public override void OnEndPage(PdfWriter writer, Document document)
            {
                Paginas = writer.PageNumber;
                // The count is still updated on the cover, but no header or footer is drawn there.
                if (d.Portada && writer.PageNumber == 1) return;
                var cont = writer.DirectContent;
                var x1 = document.LeftMargin;
                var x2 = document.PageSize.Width - document.RightMargin;

                // Encabezado: la empresa a la izquierda y el título a la derecha, cada uno en su gris.
                var y = document.PageSize.Height - document.LeftMargin * 0.68f;
                // Plain 8 pt text in the shared gray, used for the title, the date and the page
                // label.
                var letraChica = armado.Letra(8, color: "6B7280");
                if (!string.IsNullOrWhiteSpace(d.Empresa))
                    ColumnText.ShowTextAligned(cont, Element.ALIGN_LEFT, new Phrase(armado.Texto(d.Empresa!), armado.Letra(8, true, false, "6B7280")), x1, y, 0);
                // Space for the title is the line width minus a 16 pt gap and the width of the
                // bold company name, when there is one.
                var ancho = x2 - x1 - 16 - (string.IsNullOrWhiteSpace(d.Empresa) ? 0 : letras.Negrita.GetWidthPoint(armado.Texto(d.Empresa!), 8));
                var titulo = armado.Texto(d.Titulo);
                // Each pass drops two characters and adds an ellipsis, so the title gets one
                // character shorter, until it fits or is 4 characters or fewer.
                while (titulo.Length > 4 && letras.Normal.GetWidthPoint(titulo, 8) > ancho)
                    titulo = titulo[..^2].TrimEnd() + "…";
                ColumnText.ShowTextAligned(cont, Element.ALIGN_RIGHT, new Phrase(titulo, letraChica), x2, y, 0);
                // The stroke color and width are saved and restored, so the rule does not affect
                // other drawing.
                cont.SaveState();
                cont.SetColorStroke(Color("D9DEE5"));
                cont.SetLineWidth(0.5f);
                cont.MoveTo(x1, y - 6);
                cont.LineTo(x2, y - 6);
                cont.Stroke();
                cont.RestoreState();

                // Pie de página: fecha, y la cuenta de páginas para armar el total con una plantilla.
                var yP = document.LeftMargin * 0.54f;
                // The footer date is day/month/year with digits only, so it uses the invariant
                // culture.
                ColumnText.ShowTextAligned(cont, Element.ALIGN_LEFT, new Phrase(d.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), letraChica), x1, yP, 0);
                var sufijo = $"Página {writer.PageNumber} de";
                // The width of "000" at 8 pt is reserved for the total, which is enough for up to
                // three digits.
                var anchoTotal = letras.Normal.GetWidthPoint("000", 8);
                var anchoSufijo = letras.Normal.GetWidthPoint(" ", 8);
                // Right-aligned text ends one space before the template, so it reads "Página 3 de"
                // followed by the total.
                ColumnText.ShowTextAligned(cont, Element.ALIGN_RIGHT, new Phrase(sufijo, letraChica), x2 - anchoTotal - anchoSufijo, yP, 0);
                // Placed 3 pt lower, which matches the baseline of 3 used at close, so the number
                // lines up with the label.
                cont.AddTemplate(_total, x2 - anchoTotal, yP - 3);
            }

            public override void OnCloseDocument(PdfWriter writer, Document document)
            {
                // Runs once at close, when Paginas is final, and writes the same total into the
                // template shared by every page.
                ColumnText.ShowTextAligned(_total, Element.ALIGN_LEFT, new Phrase(Paginas.ToString(CultureInfo.InvariantCulture), armado.Letra(8, color: "6B7280")), 0, 3, 0);
            }
        }
    }
}
