/*
 * Builds FastReport reports from the DataView in dv and the column descriptors in Items. It can
 * lay them out as a flat column list, a grouped master/detail list or a chart, then previews them
 * in FrmPreview or exports them to PDF. Callers fill the public fields first (data, type, titles,
 * flags, filters) and then call GenReport, GetStreamPDF or ExportPDF. A non-sentinel xml, or a
 * design saved through EXPORTACIONES, replaces the generated layout. Named parameters collected by
 * AgregarParametro are copied into the report by CargarParametros. The builders write defaults
 * back into FontSize, Titulo, Subtitulo and PieDePagina, so later builds on the same instance see
 * those values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Comunes;
using FastReport;
using FastReport.Data;
using FastReport.DataVisualization.Charting;
using FastReport.Export.Pdf;
using FastReport.Format;
using FastReport.MSChart;
using FastReport.Utils;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using SylaVel;
using DataRow = System.Data.DataRow;

namespace BaseForms
{
    /// <summary>
    /// Designer-hostable component whose public fields act as the input of each report build; it
    /// holds no report between calls, and each builder creates a new Report from the current field
    /// values.
    /// </summary>
    public class FastReportes : Component
    {
        /// <summary>
        /// Value and description for one named report parameter; kept in parametros_ until
        /// CargarParametros copies it into a Report's Parameters collection.
        /// </summary>
        private sealed class ParametroDiseno
        {
            public object Valor;
            public string Descripcion;
        }

        /// <summary>
        /// Source rows for every generated layout; registered in each report under a name from
        /// TextResources, and turned into a table with ToTable whenever column existence or data
        /// types must be checked.
        /// </summary>
        public System.Data.DataView dv;

        private IContainer components;

        /// <summary>
        /// Column descriptors read in list order, which is also the left-to-right column order;
        /// Nombre must match a column of dv, and Ancho is a percentage of the printable width.
        /// </summary>
        public DataItems Items;

        /// <summary>
        /// Title printed in the page header of generated reports; the builders replace a null or
        /// empty value with a resource default and keep it.
        /// </summary>
        public string Titulo;

        public string Destinatarios;

        public string CC;

        public string Asunto;

        public string Archivo;

        public string Body;

        /// <summary>
        /// Backing field of Tipo; write through the property so the eDatosYNumeros lists get
        /// created.
        /// </summary>
        private TiposDeReportes Tipo_;

        /// <summary>
        /// Only Configurar assigns this table, replacing it with a new empty DataTable on each
        /// call.
        /// </summary>
        private DataTable DataTable_;

        public string Subtitulo;

        public string PieDePagina;

        public string Obsolmedorn;

        public string Fecha;

        public string Total;

        public string master_numero;

        public Image Imagen;

        public Image imgFoto;

        public Image imgFirma;

        public IParametrosHelper PH;

        public bool Apaisada;

        /// <summary>
        /// Zero means unset: the list builders replace it with 7 and the chart builder with 8, and
        /// that value then stays for later builds.
        /// </summary>
        public float FontSize;

        /// <summary>
        /// Page count of the last report previewed by GenReport, read from PreparedPages after
        /// FrmPreview.Mostrar returns.
        /// </summary>
        public int CantidPag;

        /// <summary>
        /// Passed to FrmPreview.Mostrar by GenReport for generated layouts; PreviewCustom always
        /// passes false instead.
        /// </summary>
        public bool ModoDialog;

        /// <summary>
        /// When set, no footer totals are built and the data footer band stays unconfigured, though
        /// it is still attached to the data band.
        /// </summary>
        public bool SinTotales;

        /// <summary>
        /// Name of the one column whose footer shows the expression from ExpresionTotalSaldo
        /// instead of a plain Sum total; checked only by the flat list builder.
        /// </summary>
        public string ColumnaSaldo;

        /// <summary>
        /// Starting balance folded into the ExpresionTotalSaldo expression when it is not zero.
        /// </summary>
        public decimal SaldoInicial;

        /// <summary>
        /// Chooses which of two resource expressions ExpresionTotalSaldo starts from.
        /// </summary>
        public bool SaldoAlHaber;

        /// <summary>
        /// When set, the flat list builder blanks the left footer text and skips the date/time
        /// default; the other builders do not read it.
        /// </summary>
        public bool SinPie;

        /// <summary>
        /// For charts: true puts every group's series into the first chart area and legend, false
        /// gives each group its own area and legend.
        /// </summary>
        public bool SeriesApiladas;

        /// <summary>
        /// Lets data rows and cells of the flat list grow in height to fit their content.
        /// </summary>
        public bool PuedeCrecer;

        /// <summary>
        /// Word-wrap setting for data cells in both list builders.
        /// </summary>
        public bool CortaPalabras;

        /// <summary>
        /// Text parsed as an integer; a non-zero value sets the report's InitialPageNumber and
        /// keeps the subtitle wrapped in resource text instead of clearing it.
        /// </summary>
        public string HojaInicial;

        /// <summary>
        /// Parameters keyed by name; adding the same name again replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, ParametroDiseno> parametros_;

        /// <summary>
        /// Created only by the Tipo setter for eDatosYNumeros; null for other types unless assigned
        /// from outside.
        /// </summary>
        public List<DatoReporte> Datos;

        public List<NumeroReporte> Numeros;

        /// <summary>
        /// Filter label/value pairs; used to build a subtitle when none is given and to fill the
        /// applied-filters object found by SetFiltrosAplicados.
        /// </summary>
        public Dictionary<string, string> Filtros;

        public string Logo1;

        public string Logo2;

        /// <summary>
        /// Report design text; when it equals the resource sentinel the layout is generated from
        /// Items, otherwise this text is loaded as the design.
        /// </summary>
        public string xml;

        /// <summary>
        /// DataSet registered before loading a custom design when PermiteGuardarDiseno is off;
        /// GenReport replaces it when it uses a saved design.
        /// </summary>
        public DataSet DSource;

        /// <summary>
        /// Enables the saved-design path: GenReport looks up a stored design, and PreviewCustom
        /// repairs the design text, hooks dv to data bands and loads parameters.
        /// </summary>
        public bool PermiteGuardarDiseno;

        /// <summary>
        /// Its numeric value keys the stored design lookup in BuscarDiseno and picks the name pair
        /// in NombreDiseno.
        /// </summary>
        public FuncionesComunes.EReportesSistema TipoDiseno;

        /// <summary>
        /// Context passed to EXPORTACIONES; without it no saved design is read or written.
        /// </summary>
        public Entorno Entorno;

        /// <summary>
        /// Setting the type to eDatosYNumeros replaces Datos and Numeros with new empty lists, so
        /// entries added before the assignment are lost; other types leave both lists untouched.
        /// </summary>
        public TiposDeReportes Tipo
        {
            get
            {
                return Tipo_;
            }
            set
            {
                Tipo_ = value;
                if (Tipo_ == TiposDeReportes.eDatosYNumeros)
                {
                    Datos = new List<DatoReporte>();
                    Numeros = new List<NumeroReporte>();
                }
            }
        }

        /// <summary>
        /// Runs the parameterless constructor first, then registers with the designer container
        /// when one is given.
        /// </summary>
        public FastReportes(IContainer container)
            : this()
        {
            if (container != null)
                container.Add(this);
        }

        /// <summary>
        /// Mail fields start from the same resource sentinel, and Items starts empty; Tipo is
        /// assigned through the property last, and eClasico creates no Datos/Numeros lists.
        /// </summary>
        public FastReportes()
        {
            Destinatarios = TextResources.꽭꾲();
            CC = TextResources.꽭꾲();
            Asunto = TextResources.꽭꾲();
            Archivo = TextResources.꽭꾲();
            Body = TextResources.꽭꾲();
            Apaisada = false;
            FontSize = 0f;
            SeriesApiladas = true;
            PuedeCrecer = false;
            CortaPalabras = false;
            parametros_ = new Dictionary<string, ParametroDiseno>();
            InitializeComponent();
            Items = new DataItems();
            Tipo = TiposDeReportes.eClasico;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                    components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Decides between a saved design, a custom xml design and a generated layout, then shows
        /// it in FrmPreview; any exception is caught and shown in a message box instead of being
        /// thrown.
        /// </summary>
        public void GenReport()
        {
            try
            {
                // A stored design is looked up only when no xml was supplied and saving designs is
                // enabled; a found design wins over every generated layout.
                if (Operators.CompareString(xml, TextResources.꽭꾲(), false) == 0 && PermiteGuardarDiseno)
                {
                    string disenoGuardado = LeerDisenoGuardado();
                    if (Operators.CompareString(disenoGuardado, TextResources.꽭꾲(), false) != 0)
                    {
                        // A copy of dv goes into a new DSource under the registration name,
                        // replacing any DataSet the caller set.
                        DataTable dataTable = dv.ToTable();
                        dataTable.TableName = TextResources.꾔꿛();
                        DSource = new DataSet();
                        DSource.Tables.Add(dataTable);
                        // xml is swapped for the stored design only for the duration of
                        // PreviewCustom and then restored, so the field keeps the caller's value
                        // for later calls.
                        string str = xml;
                        xml = disenoGuardado;
                        PreviewCustom();
                        xml = str;
                        return;
                    }
                }
                // The preview form gets this component as FR along with the mail fields, which the
                // custom-design path does not pass.
                FrmPreview frmPreview = new FrmPreview
                {
                    PH = PH,
                    FR = this,
                    Titulo = Titulo,
                    Destinatarios = Destinatarios,
                    CC = CC,
                    Asunto = Asunto,
                    Archivo = Archivo,
                    Body = Body
                };
                // With no xml, Tipo picks the builder; every type that is not listed explicitly
                // falls to the chart builder.
                if (Operators.CompareString(xml, TextResources.꽭꾲(), false) == 0)
                {
                    TiposDeReportes tipos = Tipo;
                    switch (tipos)
                    {
                        // eDatosYNumeros is matched here and nothing is built or shown, so
                        // CantidPag is left unchanged.
                        case TiposDeReportes.eDatosYNumeros:
                            break;
                        case TiposDeReportes.eClasico:
                            Report reporteClasico = ObtenerReporteClasico();
                            frmPreview.dt = dv.ToTable();
                            frmPreview.Mostrar(ref reporteClasico, ModoDialog);
                            // PreparedPages is read after Mostrar, so CantidPag reflects the pages
                            // the preview prepared.
                            CantidPag = reporteClasico.PreparedPages.Count;
                            break;
                        case TiposDeReportes.eMasterDetail:
                            {
                                Report reporteMasterDetail = (Report)ObtenerReporteMasterDetail();
                                frmPreview.dt = dv.ToTable();
                                frmPreview.Mostrar(ref reporteMasterDetail, ModoDialog);
                                CantidPag = reporteMasterDetail.PreparedPages.Count;
                                break;
                            }
                        default:
                            {
                                // Chart types reach here; ObtenerReporteChart receives Tipo so it
                                // can choose pie or column series.
                                Report report = ObtenerReporteChart(Tipo);
                                frmPreview.Mostrar(ref report, ModoDialog);
                                CantidPag = report.PreparedPages.Count;
                                break;
                            }
                    }
                }
                else
                {
                    PreviewCustom();
                }
            }
            catch (Exception exception)
            {
                Exception ex = exception;
                // The error is reported with the exception message prefixed by resource text, and
                // the VB project error state is cleared so it does not leak to later Err checks.
                FrmBase.MsgBox(TextResources.꾔꾦() + ex.Message, MsgBoxStyle.Critical, TextResources.꾔꿝(), TextResources.꾔꾣(), TextResources.꽭꾲(), 0, false);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Same as GenReport.
        /// </summary>
        public void PreView()
        {
            GenReport();
        }

        /// <summary>
        /// Builds the same report as the preview path but prepares it without a form and writes the
        /// PDF into a new MemoryStream that the caller owns.
        /// </summary>
        public Stream GetStreamPDF()
        {
            Report _Rep;
            // Unlike GenReport, eDatosYNumeros here falls to the default branch and produces a
            // chart report, and no stored design is consulted.
            if (Operators.CompareString(xml, TextResources.꽭꾲(), false) == 0)
            {
                switch (Tipo)
                {
                    case TiposDeReportes.eClasico:
                        _Rep = ObtenerReporteClasico();
                        break;
                    case TiposDeReportes.eMasterDetail:
                        _Rep = (Report)ObtenerReporteMasterDetail();
                        break;
                    default:
                        _Rep = ObtenerReporteChart(Tipo);
                        break;
                }
            }
            else
            {
                // The custom design path registers DSource before loading the text and adds the
                // footer link; it does not repair the design or load parameters.
                _Rep = new Report();
                _Rep.RegisterData(DSource);
                _Rep.LoadFromString(xml);
                CrearLinkSabio(ref _Rep);
            }
            // The filter list must be written before Prepare, because Prepare renders the object
            // texts into pages.
            SetFiltrosAplicados(_Rep);
            _Rep.Prepare();
            // PDFExport uses its default settings; the report is already prepared at this point.
            PDFExport pDFExport = new PDFExport();
            MemoryStream ms = new MemoryStream();
            pDFExport.Export(_Rep, ms);
            return ms;
        }

        /// <summary>
        /// Same flow as GetStreamPDF, but the PDF is written straight to the file at sPath.
        /// </summary>
        public void ExportPDF(string sPath)
        {
            Report report;
            // xml equal to the resource sentinel selects a generated layout; any other text is
            // loaded as a design.
            if (Operators.CompareString(xml, TextResources.꽭꾲(), false) == 0)
            {
                switch (Tipo)
                {
                    case TiposDeReportes.eClasico:
                        report = ObtenerReporteClasico();
                        break;
                    case TiposDeReportes.eMasterDetail:
                        report = (Report)ObtenerReporteMasterDetail();
                        break;
                    default:
                        report = ObtenerReporteChart(Tipo);
                        break;
                }
            }
            else
            {
                // DSource must be registered before LoadFromString so the design's data references
                // resolve against it.
                report = new Report();
                report.RegisterData(DSource);
                report.LoadFromString(xml);
                CrearLinkSabio(ref report);
            }
            // Filter text first, then Prepare, then export; reordering would print the design's
            // original filter text.
            SetFiltrosAplicados(report);
            report.Prepare();
            new PDFExport().Export(report, sPath);
        }

        /// <summary>
        /// Builds a one-page, one-band column list: a header with logo, title and optional
        /// subtitle, a row of column headings, one data row per record, optional footer totals and
        /// a page footer. With VistaDeExportacion the header and footer become a report title and
        /// summary printed once, and the heading and total bands stop repeating per page. The
        /// object names set here are the ones AplicarCabeceraViva later looks for in saved designs.
        /// </summary>
        public Report ObtenerReporteClasico(bool VistaDeExportacion = false)
        {
            Report Rep = new Report();
            // FontSize is written back, so after the first build the instance keeps 7 even when
            // later switched to a chart.
            if (FontSize == 0f)
            {
                FontSize = 7f;
            }
            // Registered under the resource name every band and expression refers to; enabling the
            // source lets the data band iterate it.
            Rep.RegisterData(dv, TextResources.꾔꿛());
            Rep.GetDataSource(TextResources.꾔꿛()).Enabled = true;
            // reportPage2 is the same object as reportPage, used only to set page size,
            // orientation and the 0.3 cm margins.
            ReportPage reportPage = new ReportPage();
            ReportPage reportPage2 = reportPage;
            reportPage2.CreateUniqueName();
            reportPage2.Landscape = Apaisada;
            reportPage2.TopMargin = Units.Centimeters * 0.3f;
            reportPage2.BottomMargin = Units.Centimeters * 0.3f;
            reportPage2.LeftMargin = Units.Centimeters * 0.3f;
            reportPage2.RightMargin = Units.Centimeters * 0.3f;
            Rep.Pages.Add(reportPage);
            FastReport.Base PageHeaderBand;
            // Export view: a ReportTitleBand prints once at the start instead of a page header on
            // every page; both are 3.5 cm tall and can grow.
            if (VistaDeExportacion)
            {
                ReportTitleBand reportTitleBand = new ReportTitleBand();
                PageHeaderBand = reportTitleBand;
                ReportTitleBand reportTitleBand2 = reportTitleBand;
                reportTitleBand2.CreateUniqueName();
                reportTitleBand2.Height = Units.Centimeters * 3.5f;
                reportTitleBand2.CanGrow = true;
                reportPage.ReportTitle = reportTitleBand;
            }
            else
            {
                PageHeaderBand = new FastReport.PageHeaderBand();
                FastReport.PageHeaderBand pageHeaderBand = (FastReport.PageHeaderBand)PageHeaderBand;
                pageHeaderBand.CreateUniqueName();
                pageHeaderBand.Height = Units.Centimeters * 3.5f;
                pageHeaderBand.CanGrow = true;
                reportPage.PageHeader = (FastReport.PageHeaderBand)PageHeaderBand;
            }
            // Title cell sits 5 cm from the left, next to the 5 cm wide logo, and spans 14 cm.
            TextObject textObject = new TextObject();
            if (string.IsNullOrEmpty(Titulo))
            {
                // An empty title is replaced by a resource default and stored back into Titulo.
                Titulo = TextResources.꾔꾪();
            }
            textObject.CreateUniqueName();
            // The fixed name replaces the generated one so AplicarCabeceraViva can find this title
            // in a saved design.
            textObject.Name = TextResources.꾔꿗();
            textObject.HorzAlign = HorzAlign.Center;
            textObject.VertAlign = VertAlign.Center;
            textObject.Border.Lines = BorderLines.Bottom;
            textObject.Bounds = new RectangleF(Units.Centimeters * 5f, 0f, Units.Centimeters * 14f, Units.Centimeters * 2f);
            textObject.Font = new Font(TextResources.꾔꿜(), 12f, FontStyle.Bold);
            textObject.Text = Titulo;
            textObject.Parent = PageHeaderBand;
            textObject.CanGrow = true;
            // Logo occupies the top-left 5 x 2 cm with zoom sizing; a null Imagen leaves an empty
            // picture object.
            PictureObject pictureObject = new PictureObject();
            pictureObject.CreateUniqueName();
            // Named for AplicarCabeceraViva, which swaps in the current Imagen when a saved design
            // is shown.
            pictureObject.Name = TextResources.꾔꿌();
            pictureObject.Bounds = new RectangleF(0f, 0f, Units.Centimeters * 5f, Units.Centimeters * 2f);
            pictureObject.SizeMode = PictureBoxSizeMode.Zoom;
            pictureObject.Image = Imagen;
            pictureObject.Parent = PageHeaderBand;
            // Null or empty Subtitulo is normalised to the sentinel so the following comparisons
            // see one value.
            if (string.IsNullOrEmpty(Subtitulo))
            {
                Subtitulo = TextResources.꽭꾲();
            }
            // Without an explicit subtitle, one is built from Filtros: each entry adds resource
            // prefix text, the key, a separator only when the value differs from the sentinel,
            // more resource text, the value and a resource suffix. The last piece after the final
            // resource marker is then cut off.
            if (Operators.CompareString(Subtitulo, TextResources.꽭꾲(), false) == 0 && Filtros != null && Filtros.Count > 0)
            {
                using (Dictionary<string, string>.Enumerator enumerator = Filtros.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, string> keyValuePair = enumerator.Current;
                        ref string reference = ref Subtitulo;
                        string text = reference;
                        reference = Conversions.ToString(Operators.ConcatenateObject(text, Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(TextResources.꾔꽿() + keyValuePair.Key, FuncionesComunes.IIf(Operators.CompareString(keyValuePair.Value, TextResources.꽭꾲(), false) != 0, TextResources.꾔꾋(), TextResources.꽭꾲())), TextResources.꾔꾌()), keyValuePair.Value), TextResources.꾔꿕())));
                    }
                }
                // Cuts the accumulated text at the last occurrence of the resource marker,
                // dropping the trailing separator that the last entry added.
                Subtitulo = Subtitulo.Remove(Subtitulo.LastIndexOf(TextResources.꾔꽵()));
            }
            // Top offset handed to the heading cells; it becomes 2 when a subtitle line is
            // present.
            decimal posY = 1M;
            if (Operators.CompareString(Subtitulo, TextResources.꽭꾲(), false) != 0)
            {
                posY = 2M;
                TextObject textObject2 = new TextObject();
                textObject2.CreateUniqueName();
                textObject2.Name = TextResources.꾔꾱();
                textObject2.HorzAlign = HorzAlign.Center;
                textObject2.VertAlign = VertAlign.Center;
                textObject2.Border.Lines = BorderLines.Bottom;
                textObject2.Bounds = new RectangleF(0f, Units.Centimeters * 2f, Units.Centimeters * 19f, Units.Centimeters * 1.5f);
                textObject2.Font = new Font(TextResources.꾔꾫(), 10f, FontStyle.Regular);
                textObject2.TextRenderType = TextRenderType.HtmlTags;
                textObject2.CanGrow = true;
                // With a non-zero HojaInicial, numbering starts at that page and the subtitle is
                // wrapped in resource text and kept in the field; otherwise it is printed as is
                // and the field is cleared, so the next build starts again from Filtros.
                if (FuncionesComunes.NNInt32(HojaInicial) != 0)
                {
                    Rep.InitialPageNumber = Conversions.ToInteger(HojaInicial);
                    textObject2.Text = TextResources.꾔꿙() + Subtitulo + TextResources.꾔꾗();
                }
                else
                {
                    textObject2.Text = Subtitulo;
                    Subtitulo = TextResources.꽭꾲();
                }
                textObject2.Parent = PageHeaderBand;
            }
            // Column headings band, 0.8 cm tall; it repeats on each page except in the export
            // view.
            DataHeaderBand dataHeaderBand = new DataHeaderBand();
            dataHeaderBand.CreateUniqueName();
            dataHeaderBand.Height = Units.Centimeters * 0.8f;
            dataHeaderBand.Border.Lines = BorderLines.None;
            // Headings repeat on every printed page in the preview view and appear once in the
            // export view.
            dataHeaderBand.RepeatOnEveryPage = !VistaDeExportacion;
            // The footer band is created and linked to the data band even when SinTotales is set;
            // it then stays an empty, unnamed band until NombrarObjetos names it.
            DataFooterBand dataFooterBand = new DataFooterBand();
            TextObject textObject3 = new TextObject();
            // Totals footer: 1 cm band with top and bottom lines, printed at the bottom of the
            // page, with a bold resource label in its first 2 cm.
            if (!SinTotales)
            {
                dataFooterBand.CreateUniqueName();
                dataFooterBand.Anchor = AnchorStyles.Bottom;
                dataFooterBand.Dock = DockStyle.Bottom;
                dataFooterBand.Height = Units.Centimeters * 1f;
                dataFooterBand.Border.Lines = BorderLines.Top | BorderLines.Bottom;
                dataFooterBand.PrintOnBottom = true;
                dataFooterBand.RepeatOnEveryPage = !VistaDeExportacion;
                textObject3.CreateUniqueName();
                textObject3.Font = new Font(TextResources.꾔꾫(), FontSize, FontStyle.Bold);
                textObject3.Bounds = new RectangleF(Units.Centimeters * 0f, 0f, Units.Centimeters * 2f, Units.Centimeters * 1f);
                textObject3.Text = TextResources.꾔꽱();
                textObject3.VertAlign = VertAlign.Center;
                textObject3.HorzAlign = HorzAlign.Left;
                textObject3.Parent = dataFooterBand;
            }
            // Only data band of the page, bound to the registered dv; its row height is 0.4 cm and
            // grows only when PuedeCrecer is set.
            DataBand dataBand = new DataBand();
            dataBand.CreateUniqueName();
            dataBand.DataSource = Rep.GetDataSource(TextResources.꾔꿛());
            dataBand.Height = Units.Centimeters * 0.4f;
            // CanGrow for the band follows PuedeCrecer so rows can expand with wrapped or tall
            // cells.
            dataBand.CanGrow = PuedeCrecer;
            dataBand.Header = dataHeaderBand;
            dataBand.Footer = dataFooterBand;
            reportPage.Bands.Add(dataBand);
            // posX is the running left edge in centimetres; anchoColumna is the width of the
            // current column.
            decimal posX = 0M;
            decimal anchoColumna = 0M;
            // Usable width is paper width minus both margins, divided by ten and then treated as
            // centimetres through Units.Centimeters.
            decimal d = FuncionesComunes.NNDecimal((object)((reportPage.PaperWidth - reportPage.LeftMargin - reportPage.RightMargin) / 10f));
            using (List<DataItem>.Enumerator enumerator2 = Items.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    DataItem dataItem = enumerator2.Current;
                    // A descriptor is skipped when hidden, when dv has no column with its Nombre,
                    // or when the row is already full; once posX reaches d, every later descriptor
                    // is dropped.
                    if (!dataItem.Oculto && decimal.Compare(posX, d) < 0 && dv.ToTable().Columns.Contains(dataItem.Nombre))
                    {
                        TextObject textObject4 = new TextObject();
                        // Ancho is a percentage of d: with d = 20 and Ancho = 15 the column is 3
                        // cm; if posX were 18 the width is clipped to 20 - 18 = 2 cm.
                        anchoColumna = 0.01m * d * new decimal(dataItem.Ancho);
                        if (decimal.Compare(posX + anchoColumna, d) > 0)
                        {
                            anchoColumna = d - posX;
                        }
                        TextObject textObject5 = textObject4;
                        textObject5.CreateUniqueName();
                        textObject5.Parent = dataHeaderBand;
                        textObject5.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(posX), Convert.ToSingle(posY), Units.Centimeters * Convert.ToSingle(anchoColumna), Units.Centimeters * 0.8f);
                        textObject5.Font = new Font(TextResources.꾔꾫(), FontSize + 1f, FontStyle.Bold);
                        textObject5.FillColor = Color.Beige;
                        textObject5.WordWrap = false;
                        textObject5.CanGrow = false;
                        textObject5.CanShrink = true;
                        textObject5.VertAlign = VertAlign.Center;
                        textObject5.Text = dataItem.Etiqueta;
                        // Alignment follows the column's DataType name compared with resource type
                        // names: the first group right-aligns, one centres, one keeps the default,
                        // anything else aligns left.
                        switch (dv.ToTable().Columns[dataItem.Nombre].DataType.ToString())
                        {
                            case var tipoDato when tipoDato == TextResources.꾔꽺() || tipoDato == TextResources.꾔꾝() || tipoDato == TextResources.꾔꾍() || tipoDato == TextResources.꾔꽯() || tipoDato == TextResources.꾔꽩() || tipoDato == TextResources.꾔꽧() || tipoDato == TextResources.꾔꽥():
                                textObject5.HorzAlign = HorzAlign.Right;
                                break;
                            case var tipoDato when tipoDato == TextResources.꾔꿎():
                                textObject5.HorzAlign = HorzAlign.Center;
                                break;
                            // For this type the heading keeps TextObject's default alignment,
                            // while the data cell below centres it.
                            case var tipoDato when tipoDato == TextResources.꾔꾅():
                                break;
                            default:
                                textObject5.HorzAlign = HorzAlign.Left;
                                break;
                        }
                        // Data cell at the same position and width as its heading; the width is
                        // recomputed with the same clipping so both stay aligned.
                        TextObject textObject6 = new TextObject();
                        anchoColumna = 0.01m * d * new decimal(dataItem.Ancho);
                        if (decimal.Compare(posX + anchoColumna, d) > 0)
                        {
                            anchoColumna = d - posX;
                        }
                        TextObject textObject7 = textObject6;
                        textObject7.CreateUniqueName();
                        textObject7.Parent = dataBand;
                        textObject7.Font = new Font(TextResources.꾔꾫(), FontSize, FontStyle.Regular);
                        textObject7.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(posX), 0f, Units.Centimeters * Convert.ToSingle(anchoColumna), Units.Centimeters * 0.5f);
                        // Cell text is a report expression made of resource text around the column
                        // name, evaluated per row against the registered source.
                        textObject7.Text = TextResources.꾔꾴() + dataItem.Nombre + TextResources.꾔꿚();
                        textObject7.WordWrap = CortaPalabras;
                        textObject7.CanGrow = PuedeCrecer;
                        textObject7.CanShrink = true;
                        textObject7.VertAlign = VertAlign.Center;
                        // Same type-to-alignment mapping as the heading, except that the two
                        // centred types are merged into one case.
                        switch (dv.ToTable().Columns[dataItem.Nombre].DataType.ToString())
                        {
                            case var tipoDato when tipoDato == TextResources.꾔꽺() || tipoDato == TextResources.꾔꾝() || tipoDato == TextResources.꾔꾍() || tipoDato == TextResources.꾔꽯() || tipoDato == TextResources.꾔꽩() || tipoDato == TextResources.꾔꽧() || tipoDato == TextResources.꾔꽥():
                                textObject7.HorzAlign = HorzAlign.Right;
                                break;
                            case var tipoDato when tipoDato == TextResources.꾔꿎() || tipoDato == TextResources.꾔꾅():
                                textObject7.HorzAlign = HorzAlign.Center;
                                break;
                            default:
                                textObject7.HorzAlign = HorzAlign.Left;
                                break;
                        }
                        // Formato maps to FastReport formats: two values give a plain number, one
                        // a number with 4 decimals, two a currency, one a currency with 4
                        // decimals, two a date.
                        switch (dataItem.Formato)
                        {
                            case var formato when formato == TextResources.꽲꿕() || formato == TextResources.꾔꾺():
                                textObject7.Format = new NumberFormat();
                                break;
                            case var formato when formato == TextResources.꾔꾙():
                                textObject7.Format = new NumberFormat();
                                ((NumberFormat)textObject7.Format).DecimalDigits = 4;
                                break;
                            case var formato when formato == TextResources.꾔꿡() || formato == TextResources.꾔꿠():
                                textObject7.Format = new CurrencyFormat();
                                break;
                            case var formato when formato == TextResources.꾔꿁():
                                textObject7.Format = new CurrencyFormat();
                                ((CurrencyFormat)textObject7.Format).DecimalDigits = 4;
                                break;
                            case var formato when formato == TextResources.꿏꾦() || formato == TextResources.꾔꾁():
                                textObject7.Format = new FastReport.Format.DateFormat();
                                break;
                            // Any other non-sentinel Formato falls back to a plain NumberFormat; a
                            // sentinel value leaves the cell with its default format.
                            default:
                                if (Operators.CompareString(dataItem.Formato, TextResources.꽭꾲(), false) != 0)
                                {
                                    textObject7.Format = new NumberFormat();
                                }
                                break;
                        }
                        // A footer total is built only when totals are on, the column is not the
                        // resource-excluded name, its DataColumn.Namespace is not the
                        // resource-excluded value, and its type matches one of two resource type
                        // names.
                        if (!SinTotales && Operators.CompareString(dataItem.Nombre, TextResources.꾔꾕(), false) != 0 && Operators.CompareString(dv.ToTable().Columns[dataItem.Nombre].Namespace, TextResources.꾔꾥(), false) != 0 && (Operators.CompareString(dv.ToTable().Columns[dataItem.Nombre].DataType.ToString(), TextResources.꾔꽧(), false) == 0 | Operators.CompareString(dv.ToTable().Columns[dataItem.Nombre].DataType.ToString(), TextResources.꾔꾍(), false) == 0))
                        {
                            string text;
                            // The balance column shows the expression from ExpresionTotalSaldo in
                            // place of a Sum total.
                            if (!string.IsNullOrEmpty(ColumnaSaldo) && Operators.CompareString(dataItem.Nombre, ColumnaSaldo, false) == 0)
                            {
                                text = ExpresionTotalSaldo();
                            }
                            else
                            {
                                // Sum total over the cell's own expression, evaluated for each row
                                // of dataBand and registered in the report dictionary; its name is
                                // resource text plus the column name.
                                Total total = new Total();
                                total.Name = TextResources.꾔꾿() + dataItem.Nombre;
                                total.Expression = textObject7.Text;
                                total.TotalType = TotalType.Sum;
                                total.Evaluator = dataBand;
                                Rep.Dictionary.Totals.Add(total);
                                text = TextResources.꾔꿊() + total.Name + TextResources.꾔꿚();
                            }
                            // Total cell uses the clipped column width so it lines up under its
                            // column.
                            TextObject textObject8 = new TextObject();
                            anchoColumna = 0.01m * d * new decimal(dataItem.Ancho);
                            if (decimal.Compare(posX + anchoColumna, d) > 0)
                            {
                                anchoColumna = d - posX;
                            }
                            TextObject textObjectTotal = textObject8;
                            textObjectTotal.CreateUniqueName();
                            textObjectTotal.Font = new Font(TextResources.꾔꾫(), Conversions.ToSingle(FuncionesComunes.IIf(FontSize == 0f, 9, FontSize)), FontStyle.Bold);
                            // The total cell takes the full footer height and shrinks its font
                            // width to fit, so long sums stay on one line.
                            textObjectTotal.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(posX), 0f, Units.Centimeters * Convert.ToSingle(anchoColumna), ((ReportComponentBase)dataFooterBand).Height);
                            textObjectTotal.Text = text;
                            textObjectTotal.WordWrap = true;
                            textObjectTotal.AutoShrink = AutoShrinkMode.FontWidth;
                            textObjectTotal.VertAlign = VertAlign.Center;
                            textObjectTotal.HorzAlign = HorzAlign.Right;
                            textObjectTotal.Format = new NumberFormat();
                            textObjectTotal.CanBreak = false;
                            textObjectTotal.Parent = dataFooterBand;
                        }
                        // Advances the left edge only for columns that were actually placed.
                        posX += anchoColumna;
                    }
                }
            }
            // The page footer is replaced by a once-printed report summary in the export view;
            // both are 1 cm tall.
            FastReport.Base base2;
            if (VistaDeExportacion)
            {
                ReportSummaryBand reportSummaryBand = new ReportSummaryBand();
                base2 = reportSummaryBand;
                ReportSummaryBand reportSummaryBand2 = reportSummaryBand;
                reportSummaryBand2.CreateUniqueName();
                reportSummaryBand2.Anchor = AnchorStyles.Bottom;
                reportSummaryBand2.Dock = DockStyle.Fill;
                reportSummaryBand2.Height = Units.Centimeters * 1f;
                reportPage.ReportSummary = reportSummaryBand;
            }
            else
            {
                base2 = new PageFooterBand();
                PageFooterBand pageFooterBand = (PageFooterBand)base2;
                pageFooterBand.CreateUniqueName();
                pageFooterBand.Anchor = AnchorStyles.Bottom;
                pageFooterBand.Dock = DockStyle.Fill;
                pageFooterBand.Height = Units.Centimeters * 1f;
                reportPage.PageFooter = (PageFooterBand)base2;
            }
            // With no footer text and SinPie off, the current short date and time are joined by
            // resource text and stored back into PieDePagina, so later builds on this instance
            // reuse that timestamp.
            if (Operators.CompareString(PieDePagina, TextResources.꽭꾲(), false) == 0 && !SinPie)
            {
                PieDePagina = FuncionesComunes.Now().ToShortDateString() + TextResources.꽭꾤() + FuncionesComunes.Now().ToShortTimeString();
            }
            // Left footer text, named for AplicarCabeceraViva and docked left over 8 cm.
            TextObject textObject9 = new TextObject();
            textObject9.CreateUniqueName();
            textObject9.Name = TextResources.꾔꿟();
            textObject9.Dock = DockStyle.Left;
            textObject9.Bounds = new RectangleF(Units.Centimeters * 0f, 0f, Units.Centimeters * 8f, Units.Centimeters * 1f);
            textObject9.Font = new Font(TextResources.꾔꾫(), 7f, FontStyle.Italic);
            textObject9.HorzAlign = HorzAlign.Left;
            textObject9.VertAlign = VertAlign.Center;
            // SinPie blanks the text, but the object is still created so the footer layout stays
            // the same.
            textObject9.Text = SinPie ? TextResources.꽭꾲() : PieDePagina;
            textObject9.Parent = base2;
            // Right footer text in a 10 cm block from a resource expression.
            TextObject textObject10 = new TextObject();
            textObject10.CreateUniqueName();
            textObject10.Dock = DockStyle.Right;
            textObject10.Bounds = new RectangleF(Units.Centimeters * 10f, 0f, Units.Centimeters * 10f, Units.Centimeters * 1f);
            textObject10.Font = new Font(TextResources.꾔꾫(), 7f, FontStyle.Italic);
            textObject10.HorzAlign = HorzAlign.Right;
            textObject10.VertAlign = VertAlign.Center;
            textObject10.Text = TextResources.꾔꿋();
            textObject10.Parent = base2;
            // Adds the centred link text to the page footer; it runs after the footer exists, so
            // it is attached to the band built above.
            CrearLinkSabio(ref Rep);
            // Gives a name to every object still without one, such as the footer band left
            // unconfigured when SinTotales is set.
            NombrarObjetos(Rep);
            // Parameters are added last, so the finished report carries every value collected
            // through AgregarParametro.
            CargarParametros(Rep);
            return Rep;
        }

        /// <summary>
        /// For each report page larger than 100 in both paper dimensions, ensures a page footer
        /// exists and adds a grey, centred text with a URL hyperlink spanning the printable width.
        /// Each call adds another object and does not look for one already present.
        /// </summary>
        public static void CrearLinkSabio(ref Report Rep)
        {
            // Null reports and reports without pages are left as they are.
            if (Rep != null && Rep.Pages != null && Rep.Pages.Count > 0)
            {
                IEnumerator enumerator = default;
                try
                {
                    enumerator = Rep.Pages.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        ReportPage reportPage = (ReportPage)enumerator.Current;
                        // Pages of 100 or less in either paper dimension are skipped.
                        if (reportPage != null && (double)reportPage.PaperWidth > 100.0 && (double)reportPage.PaperHeight > 100.0)
                        {
                            // A page without a footer gets a 1 cm PageFooterBand so the link
                            // always has a parent band.
                            if (reportPage.PageFooter == null)
                            {
                                PageFooterBand pageFooterBand = new PageFooterBand();
                                pageFooterBand.CreateUniqueName();
                                pageFooterBand.Anchor = AnchorStyles.Bottom;
                                pageFooterBand.Dock = DockStyle.Fill;
                                pageFooterBand.Height = Units.Centimeters * 1f;
                                reportPage.PageFooter = pageFooterBand;
                            }
                            // Printable width is paper width minus both margins, then used as
                            // millimetres for the link's width.
                            decimal d = FuncionesComunes.NNDecimal((object)(reportPage.PaperWidth - reportPage.LeftMargin - reportPage.RightMargin));
                            // Top is the footer height in millimetres minus 10, clamped at 0: a 1
                            // cm footer gives 10 - 10 = 0, a 2.5 cm footer gives 15 mm.
                            decimal top = decimal.Subtract(FuncionesComunes.NNDecimal((object)(reportPage.PageFooter.Height / Units.Millimeters)), new decimal(10L));
                            if (decimal.Compare(top, decimal.Zero) < 0)
                            {
                                top = 0M;
                            }
                            // The text can grow, so a longer product name extends the footer
                            // rather than being clipped.
                            TextObject textObject = new TextObject();
                            textObject.CreateUniqueName();
                            textObject.Parent = reportPage.PageFooter;
                            textObject.Dock = DockStyle.None;
                            textObject.Bounds = new RectangleF(0f, Units.Millimeters * Convert.ToSingle(top), Units.Millimeters * Convert.ToSingle(d), Units.Centimeters * 1f);
                            textObject.Font = new Font(TextResources.꾔꿜(), 8f, FontStyle.Italic);
                            textObject.TextColor = Color.Gray;
                            textObject.HorzAlign = HorzAlign.Center;
                            textObject.VertAlign = VertAlign.Bottom;
                            // The text is resource text around FuncionesComunes.NombreDeProducto;
                            // the hyperlink target also comes from resources.
                            textObject.Text = TextResources.꾔꾓() + FuncionesComunes.NombreDeProducto + TextResources.꾔꾳();
                            textObject.Hyperlink.Kind = HyperlinkKind.URL;
                            textObject.Hyperlink.Value = TextResources.꾔꽣();
                            textObject.CanGrow = true;
                        }
                    }
                }
                finally
                {
                    if (enumerator is IDisposable)
                    {
                        (enumerator as IDisposable).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Turns on a tiled watermark on every page, using the image scaled to 150 pixels wide at
        /// 0.9 transparency. A new scaled bitmap is made for each page, and Img itself is left
        /// unchanged.
        /// </summary>
        public static void CrearMarcaDeAgua(ref Report Rep, ref Image Img)
        {
            if (Rep != null && Rep.Pages != null && Rep.Pages.Count > 0)
            {
                IEnumerator enumerator = default;
                try
                {
                    enumerator = Rep.Pages.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        ReportPage reportPage = (ReportPage)enumerator.Current;
                        if (reportPage != null)
                        {
                            reportPage.Watermark.Enabled = true;
                            // ResizeImgW keeps the aspect ratio; a null image goes through
                            // unchanged.
                            reportPage.Watermark.Image = ResizeImgW(Img, 150);
                            reportPage.Watermark.ImageSize = WatermarkImageSize.Tile;
                            reportPage.Watermark.ImageTransparency = 0.9f;
                        }
                    }
                }
                finally
                {
                    if (enumerator is IDisposable)
                    {
                        (enumerator as IDisposable).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Scales an image to the given width and keeps the aspect ratio: a 600 x 400 image at
        /// width 150 gives ratio 4 and height 400 / 4 = 100. A null image or a non-positive width
        /// returns the input itself, not a copy; otherwise the new Bitmap belongs to the caller.
        /// </summary>
        public static Image ResizeImgW(Image img, int newAncho)
        {
            if (newAncho > 0 && img != null)
            {
                // Ratio of the current width to the new one; the height is divided by it and
                // rounded to an integer.
                decimal d = new decimal((double)img.Width / (double)newAncho);
                return new Bitmap(img, newAncho, Convert.ToInt32(decimal.Divide(new decimal(img.Height), d)));
            }
            return img;
        }

        /// <summary>
        /// Height counterpart of ResizeImgW: an 800 x 400 image at height 100 gives ratio 4 and
        /// width 200. A null image or a non-positive height returns the input unchanged.
        /// </summary>
        public static Image ResizeImgH(Image img, int newAlto)
        {
            if (newAlto > 0 && img != null)
            {
                decimal d = new decimal((double)img.Height / (double)newAlto);
                return new Bitmap(img, Convert.ToInt32(decimal.Divide(new decimal(img.Width), d)), newAlto);
            }
            return img;
        }

        /// <summary>
        /// For every page, makes sure a page header exists, sets its height to 2 cm (overriding any
        /// existing height) and places the image in a 5 x 2 cm zoomed picture at its top-left
        /// corner.
        /// </summary>
        public static void CrearLogoEnCabecera(ref Report Rep, ref Image Img)
        {
            if (Rep != null && Rep.Pages != null && Rep.Pages.Count > 0)
            {
                IEnumerator enumerator = default;
                try
                {
                    enumerator = Rep.Pages.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        ReportPage reportPage = (ReportPage)enumerator.Current;
                        if (reportPage != null)
                        {
                            if (reportPage.PageHeader == null)
                            {
                                PageHeaderBand pageHeaderBand = new PageHeaderBand();
                                pageHeaderBand.CreateUniqueName();
                                pageHeaderBand.Anchor = AnchorStyles.Bottom;
                                pageHeaderBand.Dock = DockStyle.Fill;
                                pageHeaderBand.Height = Units.Centimeters * 1f;
                                reportPage.PageHeader = pageHeaderBand;
                            }
                            // Picture width and header height in centimetres.
                            decimal d = new decimal(5L);
                            decimal d2 = new decimal(2L);
                            reportPage.PageHeader.Height = Units.Centimeters * Convert.ToSingle(d2);
                            PictureObject pictureObject = new PictureObject();
                            pictureObject.CreateUniqueName();
                            pictureObject.Parent = reportPage.PageHeader;
                            pictureObject.Dock = DockStyle.None;
                            pictureObject.Bounds = new RectangleF(0f, 0f, Units.Centimeters * Convert.ToSingle(d), Units.Centimeters * Convert.ToSingle(d2));
                            pictureObject.Image = Img;
                            pictureObject.SizeMode = PictureBoxSizeMode.Zoom;
                        }
                    }
                }
                finally
                {
                    if (enumerator is IDisposable)
                    {
                        (enumerator as IDisposable).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Grouped variant of the list: descriptors with a non-sentinel Grupo become the group
        /// header condition and are printed in the group header, and the rest are sorted detail
        /// columns inside it. Returned as object, so callers cast to Report. It finishes with
        /// CrearLinkSabio only, so neither naming nor parameter loading runs here.
        /// </summary>
        private object ObtenerReporteMasterDetail(bool VistaDeExportacion = false)
        {
            Report Rep = new Report();
            // Same FontSize default as the flat list, also kept in the field.
            if (FontSize == 0f)
            {
                FontSize = 7f;
            }
            Rep.RegisterData(dv, TextResources.꾔꿛());
            Rep.GetDataSource(TextResources.꾔꿛()).Enabled = true;
            ReportPage reportPage = new ReportPage();
            ReportPage reportPage2 = reportPage;
            reportPage2.CreateUniqueName();
            reportPage2.Landscape = Apaisada;
            reportPage2.TopMargin = Units.Centimeters * 0.3f;
            reportPage2.BottomMargin = Units.Centimeters * 0.3f;
            reportPage2.LeftMargin = Units.Centimeters * 0.3f;
            reportPage2.RightMargin = Units.Centimeters * 0.3f;
            Rep.Pages.Add(reportPage);
            // Header setup matches the flat list (title band in the export view, page header
            // otherwise), but here the title and subtitle dock to the top and are not named.
            FastReport.Base PageHeaderBand;
            if (VistaDeExportacion)
            {
                PageHeaderBand = new ReportTitleBand();
                ReportTitleBand pageHeader = (ReportTitleBand)PageHeaderBand;
                pageHeader.CreateUniqueName();
                pageHeader.Height = Units.Centimeters * 3.5f;
                pageHeader.CanGrow = true;
                reportPage.ReportTitle = (ReportTitleBand)PageHeaderBand;
            }
            else
            {
                PageHeaderBand = new FastReport.PageHeaderBand();
                FastReport.PageHeaderBand pageHeader2 = (FastReport.PageHeaderBand)PageHeaderBand;
                pageHeader2.CreateUniqueName();
                pageHeader2.Height = Units.Centimeters * 3.5f;
                pageHeader2.CanGrow = true;
                reportPage.PageHeader = (FastReport.PageHeaderBand)PageHeaderBand;
            }
            TextObject textObject = new TextObject();
            if (string.IsNullOrEmpty(Titulo))
            {
                Titulo = TextResources.꾔꾪();
            }
            textObject.CreateUniqueName();
            textObject.Dock = DockStyle.Top;
            textObject.HorzAlign = HorzAlign.Center;
            textObject.VertAlign = VertAlign.Center;
            textObject.Border.Lines = BorderLines.Bottom;
            textObject.Bounds = new RectangleF(Units.Centimeters * 5f, 0f, Units.Centimeters * 10f, Units.Centimeters * 2f);
            textObject.Font = new Font(TextResources.꾔꾫(), 12f, FontStyle.Bold);
            textObject.Text = Titulo;
            textObject.Parent = PageHeaderBand;
            PictureObject pictureObject = new PictureObject();
            pictureObject.CreateUniqueName();
            pictureObject.Bounds = new RectangleF(0f, 0f, Units.Centimeters * 5f, Units.Centimeters * 2f);
            pictureObject.SizeMode = PictureBoxSizeMode.Zoom;
            pictureObject.Image = Imagen;
            pictureObject.Parent = PageHeaderBand;
            // Subtitle handling, filter text and HojaInicial wrapping follow the same rules as in
            // ObtenerReporteClasico.
            if (string.IsNullOrEmpty(Subtitulo))
            {
                Subtitulo = TextResources.꽭꾲();
            }
            // Builds the subtitle from Filtros only when no subtitle was supplied.
            if (Operators.CompareString(Subtitulo, TextResources.꽭꾲(), false) == 0 && Filtros != null && Filtros.Count > 0)
            {
                using (Dictionary<string, string>.Enumerator enumerator = Filtros.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, string> keyValuePair = enumerator.Current;
                        ref string reference = ref Subtitulo;
                        string text = reference;
                        reference = Conversions.ToString(Operators.ConcatenateObject(text, Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(TextResources.꾔꽿() + keyValuePair.Key, FuncionesComunes.IIf(Operators.CompareString(keyValuePair.Value, TextResources.꽭꾲(), false) != 0, TextResources.꾔꾋(), TextResources.꽭꾲())), TextResources.꾔꾌()), keyValuePair.Value), TextResources.꾔꿕())));
                    }
                }
                Subtitulo = Subtitulo.Remove(Subtitulo.LastIndexOf(TextResources.꾔꽵()));
            }
            // The subtitle line is 10 cm wide, docked at the top, and renders HTML tags.
            if (Operators.CompareString(Subtitulo, TextResources.꽭꾲(), false) != 0)
            {
                TextObject textObject2 = new TextObject();
                textObject2.CreateUniqueName();
                textObject2.Dock = DockStyle.Top;
                textObject2.HorzAlign = HorzAlign.Center;
                textObject2.VertAlign = VertAlign.Center;
                textObject2.Border.Lines = BorderLines.Bottom;
                textObject2.Bounds = new RectangleF(0f, 0f, Units.Centimeters * 10f, Units.Centimeters * 1.5f);
                textObject2.Font = new Font(TextResources.꾔꾫(), 10f, FontStyle.Regular);
                textObject2.TextRenderType = TextRenderType.HtmlTags;
                if (FuncionesComunes.NNInt32(HojaInicial) != 0)
                {
                    Rep.InitialPageNumber = Conversions.ToInteger(HojaInicial);
                    textObject2.Text = TextResources.꾔꿙() + Subtitulo + TextResources.꾔꾗();
                }
                else
                {
                    textObject2.Text = Subtitulo;
                    Subtitulo = TextResources.꽭꾲();
                }
                textObject2.Parent = PageHeaderBand;
            }
            // Group header, 1.5 cm tall, sorted ascending; the data band is added to it as a child
            // rather than straight to the page.
            GroupHeaderBand groupHeaderBand = new GroupHeaderBand();
            groupHeaderBand.Name = TextResources.꾔꾃();
            groupHeaderBand.Height = Units.Centimeters * 1.5f;
            groupHeaderBand.CreateUniqueName();
            groupHeaderBand.CanGrow = true;
            // The condition is the expressions of all grouping descriptors joined together:
            // grouping items A and B give the bracketed A directly followed by the bracketed B.
            // With none it stays the sentinel.
            string text2 = TextResources.꽭꾲();
            using (List<DataItem>.Enumerator enumerator2 = Items.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    DataItem dataItem = enumerator2.Current;
                    if (Operators.CompareString(dataItem.Grupo, TextResources.꽭꾲(), false) != 0)
                    {
                        text2 = text2 + TextResources.꾔꾴() + dataItem.Nombre + TextResources.꾔꿚();
                    }
                }
            }
            // Rows are grouped and sorted by that combined condition text.
            groupHeaderBand.Condition = text2;
            groupHeaderBand.SortOrder = FastReport.SortOrder.Ascending;
            reportPage.Bands.Add(groupHeaderBand);
            DataHeaderBand dataHeaderBand = new DataHeaderBand();
            dataHeaderBand.CreateUniqueName();
            dataHeaderBand.Height = Units.Centimeters * 0.8f;
            dataHeaderBand.RepeatOnEveryPage = !VistaDeExportacion;
            DataFooterBand dataFooterBand = new DataFooterBand();
            TextObject textObject3 = new TextObject();
            if (!SinTotales)
            {
                dataFooterBand.CreateUniqueName();
                dataFooterBand.Anchor = AnchorStyles.Bottom;
                dataFooterBand.Dock = DockStyle.Bottom;
                dataFooterBand.Height = Units.Centimeters * 1f;
                dataFooterBand.Border.Lines = BorderLines.Top | BorderLines.Bottom;
                dataFooterBand.RepeatOnEveryPage = !VistaDeExportacion;
                textObject3.CreateUniqueName();
                textObject3.Font = new Font(TextResources.꾔꾫(), FontSize, FontStyle.Bold);
                textObject3.Bounds = new RectangleF(Units.Centimeters * 0f, 0f, Units.Centimeters * 2f, dataFooterBand.Height);
                textObject3.Text = TextResources.꾔꽱();
                textObject3.VertAlign = VertAlign.Center;
                textObject3.HorzAlign = HorzAlign.Left;
                textObject3.Parent = dataFooterBand;
            }
            DataBand dataBand = new DataBand();
            dataBand.CreateUniqueName();
            dataBand.DataSource = Rep.GetDataSource(TextResources.꾔꿛());
            dataBand.Height = Units.Centimeters * 0.4f;
            dataBand.Header = dataHeaderBand;
            dataBand.Footer = dataFooterBand;
            dataBand.StartNewPage = false;
            // Detail rows are sorted by the first descriptor with no group; if there is none, a
            // Sort with no expression set is still added.
            Sort sort = new Sort();
            using (List<DataItem>.Enumerator enumerator2 = Items.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    DataItem dataItem2 = enumerator2.Current;
                    if (Operators.CompareString(dataItem2.Grupo, TextResources.꽭꾲(), false) == 0)
                    {
                        // Only the first non-grouped descriptor is used, so detail sorting is
                        // single-key.
                        sort.Expression = TextResources.꾔꾴() + dataItem2.Nombre + TextResources.꾔꿚();
                        break;
                    }
                }
            }
            dataBand.Sort.Add(sort);
            // Nesting the data band under the group header makes the detail rows repeat inside
            // each group.
            groupHeaderBand.AddChild(dataBand);
            // posX tracks detail columns, d places group labels in 3 cm steps, and d2 is the
            // usable width in centimetres.
            decimal posX = 0M;
            decimal d = 0;
            decimal anchoColumna = 0M;
            decimal d2 = FuncionesComunes.NNDecimal((object)((reportPage.PaperWidth - reportPage.LeftMargin - reportPage.RightMargin) / 10f));
            using (List<DataItem>.Enumerator enumerator2 = Items.GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    DataItem dataItem3 = enumerator2.Current;
                    // Oculto is not checked in this loop, and a descriptor is placed only if dv
                    // has the column and the detail row still has room.
                    if (decimal.Compare(posX, d2) < 0 && dv.ToTable().Columns.Contains(dataItem3.Nombre))
                    {
                        TextObject textObject4 = new TextObject();
                        textObject4.CreateUniqueName();
                        textObject4.Font = new Font(TextResources.꾔꾫(), FontSize + 1f, FontStyle.Bold);
                        textObject4.FillColor = Color.Beige;
                        textObject4.WordWrap = false;
                        textObject4.CanGrow = false;
                        textObject4.CanShrink = true;
                        textObject4.VertAlign = VertAlign.Center;
                        textObject4.Text = dataItem3.Etiqueta;
                        // Detail columns get a heading in the data header band sized from Ancho;
                        // grouping columns get a label in the group header instead.
                        if (Operators.CompareString(dataItem3.Grupo, TextResources.꽭꾲(), false) == 0)
                        {
                            anchoColumna = 0.01m * d2 * new decimal(dataItem3.Ancho);
                            if (decimal.Compare(posX + anchoColumna, d2) > 0)
                            {
                                anchoColumna = d2 - posX;
                            }
                            textObject4.Parent = dataHeaderBand;
                            textObject4.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(posX), Units.Centimeters * 0f, Units.Centimeters * Convert.ToSingle(anchoColumna), dataHeaderBand.Height);
                        }
                        else
                        {
                            // Group labels are 3 cm wide at the current d, in a font 3 points
                            // larger, and d then moves on by 3 cm.
                            textObject4.Font = new Font(TextResources.꾔꾫(), FontSize + 3f, FontStyle.Bold);
                            textObject4.HorzAlign = HorzAlign.Center;
                            textObject4.Parent = groupHeaderBand;
                            textObject4.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(d), Units.Centimeters * 0.5f, Units.Centimeters * 3f, Units.Centimeters * 1f);
                            d += new decimal(3L);
                        }
                        switch (dv.ToTable().Columns[dataItem3.Nombre].DataType.ToString())
                        {
                            case var tipoDato when tipoDato == TextResources.꾔꽺() || tipoDato == TextResources.꾔꾝() || tipoDato == TextResources.꾔꾍() || tipoDato == TextResources.꾔꽯() || tipoDato == TextResources.꾔꽩() || tipoDato == TextResources.꾔꽧() || tipoDato == TextResources.꾔꽥():
                                textObject4.HorzAlign = HorzAlign.Right;
                                break;
                            case var tipoDato when tipoDato == TextResources.꾔꿎():
                                textObject4.HorzAlign = HorzAlign.Center;
                                break;
                            case var tipoDato when tipoDato == TextResources.꾔꾅():
                                break;
                            default:
                                textObject4.HorzAlign = HorzAlign.Left;
                                break;
                        }
                        // Value cell for the same descriptor; it can always grow, unlike the flat
                        // list where PuedeCrecer decides.
                        TextObject textObject5 = new TextObject();
                        textObject5.CreateUniqueName();
                        textObject5.Font = new Font(TextResources.꾔꾫(), FontSize, FontStyle.Regular);
                        textObject5.Text = TextResources.꾔꾴() + dataItem3.Nombre + TextResources.꾔꿚();
                        textObject5.WordWrap = CortaPalabras;
                        textObject5.CanGrow = true;
                        textObject5.CanShrink = true;
                        textObject5.VertAlign = VertAlign.Center;
                        // A detail value goes in the data band at the heading's position; a
                        // grouping value goes in the group header 0.5 cm past the already advanced
                        // d, so the first group's label spans 0 to 3 cm and its value starts at
                        // 3.5 cm.
                        if (Operators.CompareString(dataItem3.Grupo, TextResources.꽭꾲(), false) == 0)
                        {
                            anchoColumna = 0.01m * d2 * new decimal(dataItem3.Ancho);
                            if (decimal.Compare(posX + anchoColumna, d2) > 0)
                            {
                                anchoColumna = d2 - posX;
                            }
                            textObject5.Parent = dataBand;
                            textObject5.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(posX), 0f, Units.Centimeters * Convert.ToSingle(anchoColumna), Units.Centimeters * 0.5f);
                        }
                        else
                        {
                            textObject5.Parent = groupHeaderBand;
                            textObject5.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(d) + Units.Centimeters * 0.5f, Units.Centimeters * 0.5f, Units.Centimeters * 10f, Units.Centimeters * 1f);
                            textObject5.Font = new Font(TextResources.꾔꾫(), FontSize + 2f, FontStyle.Bold);
                        }
                        switch (dv.ToTable().Columns[dataItem3.Nombre].DataType.ToString())
                        {
                            case var tipoDato when tipoDato == TextResources.꾔꽺() || tipoDato == TextResources.꾔꾝() || tipoDato == TextResources.꾔꾍() || tipoDato == TextResources.꾔꽯() || tipoDato == TextResources.꾔꽩() || tipoDato == TextResources.꾔꽧() || tipoDato == TextResources.꾔꽥():
                                textObject5.HorzAlign = HorzAlign.Right;
                                break;
                            case var tipoDato when tipoDato == TextResources.꾔꿎() || tipoDato == TextResources.꾔꾅():
                                textObject5.HorzAlign = HorzAlign.Center;
                                break;
                            default:
                                textObject5.HorzAlign = HorzAlign.Left;
                                break;
                        }
                        // Same Formato-to-format mapping as the flat list.
                        switch (dataItem3.Formato)
                        {
                            case var formato when formato == TextResources.꽲꿕() || formato == TextResources.꾔꾺():
                                textObject5.Format = new NumberFormat();
                                break;
                            case var formato when formato == TextResources.꾔꾙():
                                textObject5.Format = new NumberFormat();
                                ((NumberFormat)textObject5.Format).DecimalDigits = 4;
                                break;
                            case var formato when formato == TextResources.꾔꿡() || formato == TextResources.꾔꿠():
                                textObject5.Format = new CurrencyFormat();
                                break;
                            case var formato when formato == TextResources.꾔꿁():
                                textObject5.Format = new CurrencyFormat();
                                ((CurrencyFormat)textObject5.Format).DecimalDigits = 4;
                                break;
                            case var formato when formato == TextResources.꿏꾦() || formato == TextResources.꾔꾁():
                                textObject5.Format = new FastReport.Format.DateFormat();
                                break;
                            default:
                                if (Operators.CompareString(dataItem3.Formato, TextResources.꽭꾲(), false) != 0)
                                {
                                    textObject5.Format = new NumberFormat();
                                }
                                break;
                        }
                        // Totals are built only for non-grouping numeric columns that are not the
                        // resource-excluded name; ColumnaSaldo and the Namespace check are not
                        // applied here.
                        if (!SinTotales && Operators.CompareString(dataItem3.Nombre, TextResources.꾔꾕(), false) != 0 && Operators.CompareString(dataItem3.Grupo, TextResources.꽭꾲(), false) == 0 && (Operators.CompareString(dv.ToTable().Columns[dataItem3.Nombre].DataType.ToString(), TextResources.꾔꽧(), false) == 0 | Operators.CompareString(dv.ToTable().Columns[dataItem3.Nombre].DataType.ToString(), TextResources.꾔꾍(), false) == 0))
                        {
                            Total total = new Total();
                            total.Name = TextResources.꾔꾿() + dataItem3.Nombre;
                            total.Expression = textObject5.Text;
                            total.TotalType = TotalType.Sum;
                            total.Evaluator = dataBand;
                            Rep.Dictionary.Totals.Add(total);
                            TextObject textObjectTotal = new TextObject();
                            anchoColumna = 0.01m * d2 * new decimal(dataItem3.Ancho);
                            if (decimal.Compare(posX + anchoColumna, d2) > 0)
                            {
                                anchoColumna = d2 - posX;
                            }
                            textObjectTotal.CreateUniqueName();
                            textObjectTotal.Font = new Font(TextResources.꾔꾫(), Conversions.ToSingle(FuncionesComunes.IIf(FontSize == 0f, 9, FontSize)), FontStyle.Bold);
                            textObjectTotal.Bounds = new RectangleF(Units.Centimeters * Convert.ToSingle(posX), 0f, Units.Centimeters * Convert.ToSingle(anchoColumna), dataFooterBand.Height);
                            textObjectTotal.Text = TextResources.꾔꿊() + total.Name + TextResources.꾔꿚();
                            textObjectTotal.WordWrap = true;
                            textObjectTotal.AutoShrink = AutoShrinkMode.FontWidth;
                            textObjectTotal.VertAlign = VertAlign.Center;
                            textObjectTotal.HorzAlign = HorzAlign.Right;
                            textObjectTotal.Format = new NumberFormat();
                            textObjectTotal.CanBreak = false;
                            textObjectTotal.Parent = dataFooterBand;
                        }
                        posX += anchoColumna;
                    }
                }
            }
            // Footer band choice mirrors the flat list: report summary in the export view, page
            // footer otherwise.
            FastReport.Base base2;
            if (VistaDeExportacion)
            {
                base2 = new ReportSummaryBand();
                ReportSummaryBand reportSummaryBand = (ReportSummaryBand)base2;
                reportSummaryBand.CreateUniqueName();
                reportSummaryBand.Anchor = AnchorStyles.Bottom;
                reportSummaryBand.Dock = DockStyle.Fill;
                reportSummaryBand.Height = Units.Centimeters * 1f;
                reportPage.ReportSummary = (ReportSummaryBand)base2;
            }
            else
            {
                base2 = new PageFooterBand();
                PageFooterBand reportPage3 = (PageFooterBand)base2;
                reportPage3.CreateUniqueName();
                reportPage3.Anchor = AnchorStyles.Bottom;
                reportPage3.Dock = DockStyle.Fill;
                reportPage3.Height = Units.Centimeters * 1f;
                reportPage.PageFooter = (PageFooterBand)base2;
            }
            // The default footer text is set when PieDePagina equals the sentinel and is kept in
            // the field; SinPie is not checked here.
            if (Operators.CompareString(PieDePagina, TextResources.꽭꾲(), false) == 0)
            {
                PieDePagina = FuncionesComunes.Now().ToShortDateString() + TextResources.꽭꾤() + FuncionesComunes.Now().ToShortTimeString();
            }
            TextObject textObject6 = new TextObject();
            textObject6.CreateUniqueName();
            textObject6.Dock = DockStyle.Left;
            textObject6.Bounds = new RectangleF(Units.Centimeters * 0f, 0f, Units.Centimeters * 8f, Units.Centimeters * 1f);
            textObject6.Font = new Font(TextResources.꾔꾫(), 7f, FontStyle.Italic);
            textObject6.HorzAlign = HorzAlign.Left;
            textObject6.VertAlign = VertAlign.Center;
            textObject6.Text = PieDePagina;
            textObject6.Parent = base2;
            TextObject textObject7 = new TextObject();
            textObject7.CreateUniqueName();
            textObject7.Dock = DockStyle.Right;
            textObject7.Bounds = new RectangleF(Units.Centimeters * 10f, 0f, Units.Centimeters * 10f, Units.Centimeters * 1f);
            textObject7.Font = new Font(TextResources.꾔꾫(), 7f, FontStyle.Italic);
            textObject7.HorzAlign = HorzAlign.Right;
            textObject7.VertAlign = VertAlign.Center;
            textObject7.Text = TextResources.꾔꿋();
            textObject7.Parent = base2;
            // Adds the link footer text to the finished report.
            CrearLinkSabio(ref Rep);
            return Rep;
        }

        /// <summary>
        /// Builds a one-page chart report: a header with title, logo and optional subtitle, a page
        /// footer, and an MSChart sized to the remaining printable area. The chart sits in the
        /// footer of a zero-height data band bound to dv. Items are grouped by Grupo and each group
        /// becomes one series.
        /// </summary>
        public Report ObtenerReporteChart(TiposDeReportes tipo)
        {
            Report Rep = new Report();
            // Charts default to 8 points, and the value stays in FontSize.
            if (FontSize == 0f)
            {
                FontSize = 8f;
            }
            Rep.RegisterData(dv, TextResources.꾔꿛());
            Rep.GetDataSource(TextResources.꾔꿛()).Enabled = true;
            ReportPage reportPage = new ReportPage();
            ReportPage reportPage2 = reportPage;
            reportPage2.CreateUniqueName();
            reportPage2.Landscape = Apaisada;
            reportPage2.TopMargin = Units.Centimeters * 0.3f;
            reportPage2.BottomMargin = Units.Centimeters * 0.3f;
            reportPage2.LeftMargin = Units.Centimeters * 0.3f;
            reportPage2.RightMargin = Units.Centimeters * 0.3f;
            Rep.Pages.Add(reportPage);
            // The header always goes on every page here; the chart builder has no export view.
            PageHeaderBand pageHeaderBand = new PageHeaderBand();
            PageHeaderBand pageHeaderBand2 = pageHeaderBand;
            pageHeaderBand2.CreateUniqueName();
            pageHeaderBand2.Height = Units.Centimeters * 3.5f;
            pageHeaderBand2.CanGrow = true;
            reportPage.PageHeader = pageHeaderBand;
            TextObject textObject = new TextObject();
            if (string.IsNullOrEmpty(Titulo))
            {
                Titulo = TextResources.꾔꾪();
            }
            textObject.CreateUniqueName();
            textObject.Dock = DockStyle.Top;
            textObject.HorzAlign = HorzAlign.Center;
            textObject.VertAlign = VertAlign.Center;
            textObject.Border.Lines = BorderLines.Bottom;
            textObject.Bounds = new RectangleF(Units.Centimeters * 5f, 0f, Units.Centimeters * 10f, Units.Centimeters * 2f);
            textObject.Font = new Font(TextResources.꾔꾫(), 12f, FontStyle.Bold);
            textObject.Text = Titulo;
            textObject.Parent = pageHeaderBand;
            PictureObject pictureObject = new PictureObject();
            pictureObject.CreateUniqueName();
            pictureObject.Bounds = new RectangleF(0f, 0f, Units.Centimeters * 5f, Units.Centimeters * 2f);
            pictureObject.SizeMode = PictureBoxSizeMode.Zoom;
            pictureObject.Image = Imagen;
            pictureObject.Parent = pageHeaderBand;
            if (string.IsNullOrEmpty(Subtitulo))
            {
                Subtitulo = TextResources.꽭꾲();
            }
            if (Operators.CompareString(Subtitulo, TextResources.꽭꾲(), false) == 0 && Filtros != null && Filtros.Count > 0)
            {
                using (Dictionary<string, string>.Enumerator enumerator = Filtros.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, string> keyValuePair = enumerator.Current;
                        ref string reference = ref Subtitulo;
                        string text = reference;
                        reference = Conversions.ToString(Operators.ConcatenateObject(text, Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(TextResources.꾔꽿() + keyValuePair.Key, FuncionesComunes.IIf(Operators.CompareString(keyValuePair.Value, TextResources.꽭꾲(), false) != 0, TextResources.꾔꾋(), TextResources.꽭꾲())), TextResources.꾔꾌()), keyValuePair.Value), TextResources.꾔꿕())));
                    }
                }
                Subtitulo = Subtitulo.Remove(Subtitulo.LastIndexOf(TextResources.꾔꽵()));
            }
            if (Operators.CompareString(Subtitulo, TextResources.꽭꾲(), false) != 0)
            {
                TextObject textObject2 = new TextObject();
                textObject2.CreateUniqueName();
                textObject2.Dock = DockStyle.Top;
                textObject2.HorzAlign = HorzAlign.Center;
                textObject2.VertAlign = VertAlign.Center;
                textObject2.Border.Lines = BorderLines.Bottom;
                textObject2.Bounds = new RectangleF(0f, 0f, Units.Centimeters * 10f, Units.Centimeters * 1.5f);
                textObject2.Font = new Font(TextResources.꾔꾫(), 10f, FontStyle.Regular);
                textObject2.TextRenderType = TextRenderType.HtmlTags;
                if (FuncionesComunes.NNInt32(HojaInicial) != 0)
                {
                    Rep.InitialPageNumber = Conversions.ToInteger(HojaInicial);
                    textObject2.Text = TextResources.꾔꿙() + Subtitulo + TextResources.꾔꾗();
                }
                else
                {
                    textObject2.Text = Subtitulo;
                    Subtitulo = TextResources.꽭꾲();
                }
                textObject2.Parent = pageHeaderBand;
            }
            // The footer is built before the chart size is computed, because its height is
            // subtracted from the available height.
            PageFooterBand pageFooterBand = new PageFooterBand();
            FastReport.Base footerBase = pageFooterBand;
            PageFooterBand pageHeaderBand3 = pageFooterBand;
            pageHeaderBand3.CreateUniqueName();
            pageHeaderBand3.Anchor = AnchorStyles.Bottom;
            pageHeaderBand3.Dock = DockStyle.Fill;
            pageHeaderBand3.Height = Units.Centimeters * 1f;
            reportPage.PageFooter = pageFooterBand;
            // d is the printable width in millimetres, used directly as the chart width.
            decimal d = FuncionesComunes.NNDecimal((object)(reportPage.PaperWidth - reportPage.LeftMargin - reportPage.RightMargin));
            // d2 is the printable height minus header and footer heights converted to millimetres:
            // a 3.5 cm header and 1 cm footer remove 35 + 10 mm.
            decimal d2 = FuncionesComunes.NNDecimal((object)(reportPage.PaperHeight - reportPage.BottomMargin - reportPage.TopMargin - reportPage.PageHeader.Height / Units.Millimeters - reportPage.PageFooter.Height / Units.Millimeters));
            DataBand dataBand = new DataBand();
            DataBand dataBand2 = dataBand;
            dataBand2.CreateUniqueName();
            // A zero-height data band prints nothing per row; only its footer, which holds the
            // chart, shows.
            dataBand2.Height = 0f;
            dataBand2.DataSource = Rep.GetDataSource(TextResources.꾔꿛());
            DataFooterBand dataFooterBand = new DataFooterBand();
            // Footer height equals the chart height, so the chart fills the space left between
            // header and footer.
            dataFooterBand.Height = Units.Millimeters * Convert.ToSingle(d2);
            dataBand2.Footer = dataFooterBand;
            reportPage.Bands.Add(dataBand);
            // The chart is bound to the same registered source as the data band and may grow past
            // its computed size.
            MSChartObject mSChartObject = new MSChartObject();
            mSChartObject.Width = Units.Millimeters * Convert.ToSingle(d);
            mSChartObject.Height = Units.Millimeters * Convert.ToSingle(d2);
            mSChartObject.CanGrow = true;
            mSChartObject.Parent = dataFooterBand;
            mSChartObject.DataSource = Rep.GetDataSource(TextResources.꾔꿛());
            // flag forces an area and legend for the first group; after that, new ones are made
            // only when SeriesApiladas is false, and every series goes to the most recent area and
            // legend.
            bool flag = true;
            ChartArea chartArea = null;
            Legend legend = null;
            IEnumerator<IGrouping<string, DataItem>> enumerator2 = default;
            try
            {
                // One series per distinct Grupo; the order of the groups follows the first
                // appearance of each Grupo value in Items.
                enumerator2 = Items.GroupBy((DataItem x) => x.Grupo).GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    IGrouping<string, DataItem> current = enumerator2.Current;
                    // Each group is expected to hold at least two items: the first supplies the X
                    // values and the axis title, the second the Y values.
                    IEnumerable<DataItem> dataItems = Items.Where((DataItem x) => Operators.CompareString(x.Grupo, current.Key, false) == 0);
                    // Bitwise | evaluates both sides, so a new area is made for the first group or
                    // whenever series are not stacked.
                    if (flag | !SeriesApiladas)
                    {
                        chartArea = new ChartArea(current.Key);
                        chartArea.Name = current.Key;
                        chartArea.AxisX.LabelStyle.Font = new Font(TextResources.꾔꿜(), 10f, FontStyle.Bold);
                        chartArea.AxisX.Interval = 1.0;
                        chartArea.AxisX.LabelStyle.Angle = 45;
                        chartArea.AxisY.LabelStyle.Font = new Font(TextResources.꾔꿜(), 10f, FontStyle.Bold);
                        ChartArea chartArea2 = chartArea;
                        chartArea2.Axes[0].Title = dataItems.ElementAtOrDefault(0).Etiqueta;
                        chartArea2.Axes[0].TitleFont = new Font(TextResources.꾔꿜(), 14f, FontStyle.Bold);
                        chartArea2.Axes[0].LabelStyle.Font = new Font(TextResources.꾔꿜(), 10f, FontStyle.Bold);
                        chartArea2.Axes[0].LabelStyle.Angle = 45;
                        // 3D rendering is turned on only when Items has a single group.
                        chartArea.Area3DStyle.Enable3D = Items.GroupBy((DataItem x) => x.Grupo).Count() == 1;
                        mSChartObject.Chart.ChartAreas.Add(chartArea);
                        flag = false;
                        legend = new Legend(current.Key)
                        {
                            Title = TextResources.꽭꾲(),
                            Docking = Docking.Top,
                            Font = new Font(TextResources.꾔꿜(), 9f, FontStyle.Regular)
                        };
                        mSChartObject.Chart.Legends.Add(legend);
                    }
                    // eChartTorta gives a pie series; every other type gives column series.
                    MSChartSeries mSChartSeries = ((tipo != TiposDeReportes.eChartTorta) ? mSChartObject.AddSeries(SeriesChartType.Column) : mSChartObject.AddSeries(SeriesChartType.Pie));
                    FastReport.DataVisualization.Charting.Series sc = mSChartSeries.SeriesSettings;
                    // Linking by name ties the series to the area and legend created for its
                    // group, or to the shared first ones when stacked.
                    sc.ChartArea = chartArea.Name;
                    sc.Font = new Font(TextResources.꾔꿜(), 10f, FontStyle.Bold);
                    sc.Name = current.Key;
                    sc.Legend = legend.Name;
                    sc.LabelAngle = 45;
                    // X and Y are report expressions over the first and second descriptor of the
                    // group.
                    mSChartSeries.XValue = TextResources.꾔꾴() + dataItems.ElementAtOrDefault(0).Nombre + TextResources.꾔꿚();
                    mSChartSeries.YValue1 = TextResources.꾔꾴() + dataItems.ElementAtOrDefault(1).Nombre + TextResources.꾔꿚();
                    chartArea.AxisX.LabelStyle.Angle = 45;
                }
            }
            finally
            {
                if (enumerator2 != null)
                {
                    enumerator2.Dispose();
                }
            }
            // Footer text defaulting matches the master/detail builder and ignores SinPie.
            if (Operators.CompareString(PieDePagina, TextResources.꽭꾲(), false) == 0)
            {
                PieDePagina = FuncionesComunes.Now().ToShortDateString() + TextResources.꽭꾤() + FuncionesComunes.Now().ToShortTimeString();
            }
            TextObject textObject3 = new TextObject();
            textObject3.CreateUniqueName();
            textObject3.Dock = DockStyle.Left;
            textObject3.Bounds = new RectangleF(Units.Centimeters * 0f, 0f, Units.Centimeters * 8f, Units.Centimeters * 1f);
            textObject3.Font = new Font(TextResources.꾔꾫(), 7f, FontStyle.Italic);
            textObject3.HorzAlign = HorzAlign.Left;
            textObject3.VertAlign = VertAlign.Center;
            textObject3.Text = PieDePagina;
            textObject3.Parent = footerBase;
            TextObject textObject4 = new TextObject();
            textObject4.CreateUniqueName();
            textObject4.Dock = DockStyle.Right;
            textObject4.Bounds = new RectangleF(Units.Centimeters * 10f, 0f, Units.Centimeters * 10f, Units.Centimeters * 1f);
            textObject4.Font = new Font(TextResources.꾔꾫(), 7f, FontStyle.Italic);
            textObject4.HorzAlign = HorzAlign.Right;
            textObject4.VertAlign = VertAlign.Center;
            textObject4.Text = TextResources.꾔꿋();
            textObject4.Parent = footerBase;
            // Adds the link footer text to the finished report.
            CrearLinkSabio(ref Rep);
            return Rep;
        }

        /// <summary>
        /// Loads the design in xml and shows it in a non-modal-flag FrmPreview. With
        /// PermiteGuardarDiseno the design text is repaired, dv is registered and wired to data
        /// bands, the live header values and the parameters are applied. Otherwise DSource is
        /// registered before loading. In both modes the filters and the link footer text are
        /// applied before showing.
        /// </summary>
        private void PreviewCustom()
        {
            Report report = new Report();
            report.Clear();
            // Saved-design mode expects designs built around the dv source name, which is why its
            // data sources are repaired and rebound here.
            if (PermiteGuardarDiseno)
            {
                report.LoadFromString(AsegurarOrigenDt(xml));
                // dv is registered after loading so it replaces the design's data source of that
                // name; a null dv is skipped and the design keeps its own.
                if (dv != null) report.RegisterData(dv, TextResources.꾔꿛());
                // Data bands left without a source in the loaded design are pointed at dv.
                EngancharVistaClasica(report);
                // The title, subtitle, footer and logo objects of the design are refreshed from
                // the current fields.
                AplicarCabeceraViva(report);
            }
            else
            {
                report.RegisterData(DSource);
                report.LoadFromString(xml);
            }
            // Filters are applied in both modes; parameters only in saved-design mode.
            SetFiltrosAplicados(report);
            if (PermiteGuardarDiseno) CargarParametros(report);
            // The link footer text is added to every large page, on top of whatever the design
            // already contains.
            CrearLinkSabio(ref report);
            // This form gets neither FR nor ModoDialog, and CantidPag is not updated on this path.
            new FrmPreview
            {
                PH = PH,
                Titulo = Titulo,
                Destinatarios = Destinatarios,
                CC = CC,
                Asunto = Asunto,
                Archivo = Archivo,
                Body = Body
            }.Mostrar(ref report, false);
        }

        /// <summary>
        /// Repairs design text before loading: first RepararTotalesSinBanda, then, in the first tag
        /// that contains a resource marker, inserts resource text right after the marker unless
        /// that tag already contains a second resource text. Null or empty input, a missing marker
        /// or an unclosed tag return the text unchanged.
        /// </summary>
        public static string AsegurarOrigenDt(string texto)
        {
            // Null or empty input comes back as is, without touching the totals repair.
            if (string.IsNullOrEmpty(texto)) return texto;

            texto = RepararTotalesSinBanda(texto);

            string marca = TextResources.꾔꾸();
            int ini = texto.IndexOf(marca);
            if (ini < 0) return texto;
            // The tag is taken as running up to the first '>' after the marker; with no '>' the
            // text is returned unchanged.
            int fin = texto.IndexOf('>', ini);
            if (fin < 0) return texto;
            string cabecera = texto.Substring(ini, fin - ini);
            // Checking only inside that tag keeps the insertion from repeating when the design was
            // repaired before.
            if (cabecera.Contains(TextResources.꾔꾛())) return texto;

            // The insertion point is just after the marker, inside the same tag.
            return texto.Insert(ini + marca.Length, TextResources.꾔꾰());
        }

        /// <summary>
        /// When the text contains a resource key, the design is parsed as XML. The first element
        /// with a resource tag name is found and given a name if it lacks one. Every element with
        /// another resource tag name whose resource attribute equals the sentinel is then pointed
        /// at that name. Text that does not parse, or has no such element, is returned unchanged.
        /// </summary>
        private static string RepararTotalesSinBanda(string texto)
        {
            // Cheap substring test so designs without the key are never parsed.
            if (!texto.Contains(TextResources.꾔꾞())) return texto;
            XDocument diseno;
            // A leading byte order mark is trimmed first, because XDocument.Parse rejects it;
            // invalid XML leaves the text as it was.
            try { diseno = XDocument.Parse(texto.TrimStart('\uFEFF')); }
            catch (XmlException) { return texto; }
            // Only the first matching element in document order is used as the target for all
            // totals.
            XElement banda = diseno.Descendants(TextResources.꾔꽾()).FirstOrDefault();
            if (banda == null) return texto;

            // Name attribute of that element, read with a resource attribute name; a missing
            // attribute reads as null.
            string basename = (string)banda.Attribute(TextResources.꾔꾊());
            if (string.IsNullOrEmpty(basename))
            {
                // Picks the first unused name of the form prefix plus k: if prefix1 and prefix2
                // already exist among all name attributes, k ends at 3.
                List<string> nombres = diseno.Descendants().Select(e => (string)e.Attribute(TextResources.꾔꾊())).Where(n => n != null).ToList();
                int k = 1;
                while (nombres.Contains(TextResources.꾔꾼() + k)) k++;
                basename = TextResources.꾔꾼() + k;
                banda.SetAttributeValue(TextResources.꾔꾊(), basename);
            }

            // ToList takes a snapshot before attributes are changed during the loop.
            foreach (XElement total in diseno.Descendants(TextResources.꾔꾡()).ToList())
            {
                if (Operators.CompareString((string)total.Attribute(TextResources.꾔꾇()), TextResources.꽭꾲(), false) == 0) total.SetAttributeValue(TextResources.꾔꾇(), basename);
            }

            // The declaration, or a resource default when the document has none, is put back in
            // front because XDocument.ToString omits it; formatting is disabled so the output
            // keeps no added indentation.
            return (diseno.Declaration == null ? TextResources.꾔꽷() : diseno.Declaration.ToString())
                + diseno.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Builds the footer expression for ColumnaSaldo: one of two resource expressions chosen by
        /// SaldoAlHaber, plus SaldoInicial inside resource text when it is not zero, all wrapped
        /// like the other total references.
        /// </summary>
        private string ExpresionTotalSaldo()
        {
            // SaldoAlHaber selects which resource expression the balance starts from.
            string text = (SaldoAlHaber ? TextResources.꾔꾲() : TextResources.꾔꽨());
            // A zero balance adds nothing; any other value is written with the invariant culture,
            // so 1234.5 appears as 1234.5 whatever the user's locale.
            if (decimal.Compare(SaldoInicial, decimal.Zero) != 0)
                text += TextResources.꾔꾟() + SaldoInicial.ToString(CultureInfo.InvariantCulture) + TextResources.꾔꾻();
            // Wrapped in the same resource text used for total references so the report evaluates
            // it as an expression.
            return TextResources.꾔꿊() + text + TextResources.꾔꿚();
        }

        /// <summary>
        /// Walks every object in the report and gives an automatic name to each one whose Name is
        /// null or empty; objects that already have names keep them.
        /// </summary>
        private static void NombrarObjetos(Report report)
        {
            IEnumerator enumerator = default;
            try
            {
                enumerator = report.AllObjects.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    FastReport.Base objeto = (FastReport.Base)enumerator.Current;
                    // Named objects, including the fixed names used by AplicarCabeceraViva, are
                    // not renamed.
                    if (string.IsNullOrEmpty(objeto.Name)) objeto.CreateUniqueName();
                }
            }
            finally
            {
                if (enumerator is IDisposable) (enumerator as IDisposable).Dispose();
            }
        }

        /// <summary>
        /// Binds data bands that lack a data source to the source registered under the dv name, and
        /// enables that source. Returns early when the report has no such source. Only bands held
        /// directly in each page's Bands collection are checked, so bands nested inside group
        /// headers are not reached.
        /// </summary>
        public static void EngancharVistaClasica(Report report)
        {
            DataSourceBase fuente = report.GetDataSource(TextResources.꾔꿛());
            // Nothing is changed when the design has no source under the dv name.
            if (fuente == null) return;
            fuente.Enabled = true;
            IEnumerator enumerator = default;
            try
            {
                enumerator = report.Pages.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    ReportPage pagina = enumerator.Current as ReportPage;
                    if (pagina == null) continue;
                    // Walks page bands from last to first; a band that already has a source keeps
                    // it.
                    for (int d = pagina.Bands.Count - 1; d >= 0; d--)
                    {
                        DataBand dataBand = pagina.Bands[d] as DataBand;
                        // Only bands with no source are changed, so a design's own bindings stay
                        // intact.
                        if (dataBand != null && dataBand.DataSource == null) dataBand.DataSource = fuente;
                    }
                }
            }
            finally
            {
                if (enumerator is IDisposable) (enumerator as IDisposable).Dispose();
            }
        }

        /// <summary>
        /// Fills the report object with the resource filter-list name with one HTML fragment per
        /// Filtros entry, built like the generated subtitle. The object is hidden when there are no
        /// filters, and nothing happens when the report has no such object.
        /// </summary>
        private void SetFiltrosAplicados(Report rep)
        {
            TextObject textObject = (TextObject)rep.FindObject(TextResources.꾔꽢());
            // The object is rewritten only when both the object and at least one filter exist.
            if (Filtros != null && textObject != null && Filtros.Count > 0)
            {
                textObject.TextRenderType = TextRenderType.HtmlTags;
                textObject.Text = TextResources.꽭꾲();
                using (Dictionary<string, string>.Enumerator enumerator = Filtros.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        KeyValuePair<string, string> current = enumerator.Current;
                        TextObject textObject2 = textObject;
                        TextObject textObject3 = textObject2;
                        textObject2.Text = Conversions.ToString(Operators.ConcatenateObject(textObject3.Text, Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(TextResources.꾔꽿() + current.Key, FuncionesComunes.IIf(Operators.CompareString(current.Value, TextResources.꽭꾲(), false) != 0, TextResources.꾔꾋(), TextResources.꽭꾲())), TextResources.꾔꾌()), current.Value), TextResources.꾔꿕())));
                    }
                }
                // Drops the trailing separator after the last entry by cutting at the last
                // resource marker.
                textObject.Text = textObject.Text.Remove(textObject.Text.LastIndexOf(TextResources.꾔꽵()));
                return;
            }
            // With no filters the object is hidden, so the design does not print its placeholder
            // text.
            if (textObject != null) textObject.Visible = false;
        }

        /// <summary>
        /// Rebuilds the columns of the report's first data source from dv: each dv column that
        /// matches a descriptor by case-insensitive name becomes a Column with the descriptor's
        /// Etiqueta as alias and a resource expression when SubTotal is set. Columns without a
        /// match are collected in list.
        /// </summary>
        private void Configurar(ref Report poReport)
        {
            string text = TextResources.꽭꾲();
            List<DataColumn> list = new List<DataColumn>();
            DataTable_ = new DataTable();
            if (!Information.IsNothing(poReport))
            {
                // Existing columns of the first data source are cleared, so only matched dv
                // columns remain afterwards.
                poReport.Dictionary.DataSources[0].Columns.Clear();
                IEnumerator enumerator = default;
                DataColumn current;
                try
                {
                    enumerator = dv.ToTable().Columns.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        current = (DataColumn)enumerator.Current;
                        text = current.ColumnName;
                        // text is captured by the lambdas, which run immediately inside Any and
                        // FirstOrDefault, so each test sees the current column name.
                        if (Items.Any((DataItem woDr) => Operators.CompareString(woDr.Nombre.ToLower(), text.ToLower(), false) == 0))
                        {
                            // The descriptor is looked up again for the alias and the SubTotal
                            // expression; names match ignoring case.
                            Column obj = new Column
                            {
                                Alias = Items.FirstOrDefault((DataItem woDr) => Operators.CompareString(woDr.Nombre.ToLower(), text.ToLower(), false) == 0).Etiqueta,
                                DataType = current.DataType,
                                Name = text,
                                Expression = FuncionesComunes.NNString(RuntimeHelpers.GetObjectValue(FuncionesComunes.IIf(Items.FirstOrDefault((DataItem woDr) => Operators.CompareString(woDr.Nombre.ToLower(), text.ToLower(), false) == 0).SubTotal, TextResources.꾔꿞(), TextResources.꽭꾲())))
                            };
                            poReport.Dictionary.DataSources[0].Columns.Add(obj);
                        }
                        else
                        {
                            list.Add(current);
                        }
                    }
                }
                finally
                {
                    if (enumerator is IDisposable) (enumerator as IDisposable).Dispose();
                }
                // Each unmatched column is removed from a table produced by a new dv.ToTable call.
                foreach (DataColumn item in list)
                {
                    dv.ToTable().Columns.Remove(item);
                }
            }
        }

        /// <summary>
        /// Returns the stored design for TipoDiseno, or the sentinel when saving is disabled,
        /// Entorno is missing, no design is found, or the stored text is empty.
        /// </summary>
        public string LeerDisenoGuardado()
        {
            // Both conditions must hold before any lookup is attempted.
            if (!PermiteGuardarDiseno || Entorno == null) return TextResources.꽭꾲();
            EXPORTACIONES d = null;
            if (!BuscarDiseno(ref d) || string.IsNullOrEmpty(d.FASTRE_)) return TextResources.꽭꾲();
            return d.FASTRE_;
        }

        /// <summary>
        /// Stores a design for TipoDiseno: updates the found record, or adds a new one named by
        /// NombreDiseno and marked SISTEMA_. Blank design text or a missing Entorno are ignored.
        /// </summary>
        public void GuardarDiseno(string xmlDiseno)
        {
            // Whitespace-only designs are ignored, so an empty design never overwrites a stored
            // one.
            if (string.IsNullOrWhiteSpace(xmlDiseno) || Entorno == null) return;
            EXPORTACIONES estiloData = new EXPORTACIONES(Entorno);
            // BuscarDiseno replaces estiloData with its own instance, so both branches below work
            // on that fresh object.
            if (BuscarDiseno(ref estiloData))
            {
                estiloData.FASTRE_ = xmlDiseno;
                estiloData.Modificar();
            }
            else
            {
                // A new record gets NUMERO_ 0, the name pair for TipoDiseno and the numeric value
                // of TipoDiseno as TIPREP_.
                string text = TextResources.꽭꾲();
                string descri = TextResources.꽭꾲();
                NombreDiseno(ref text, ref descri);
                estiloData.NUMERO_ = 0;
                estiloData.NOMBRE_ = text;
                estiloData.DESCRI_ = descri;
                estiloData.FASTRE_ = xmlDiseno;
                estiloData.SISTEMA_ = true;
                // The numeric value of TipoDiseno is what BuscarDiseno queries by, so later reads
                // find this record.
                estiloData.TIPREP_ = (int)TipoDiseno;
                estiloData.Agregar();
            }
        }

        /// <summary>
        /// Picks the name and description pair for a new stored design from the numeric value of
        /// TipoDiseno.
        /// </summary>
        private void NombreDiseno(ref string nombre, ref string descri)
        {
            // Values 120 to 210 in steps of ten each have their own resource pair.
            switch ((int)TipoDiseno)
            {
                case 120:
                    nombre = TextResources.꾔꽬();
                    descri = TextResources.꾔꾩();
                    break;
                case 130:
                    nombre = TextResources.꾔꽽();
                    descri = TextResources.꾔꾜();
                    break;
                case 140:
                    nombre = TextResources.꾔꾬();
                    descri = TextResources.꾔꿉();
                    break;
                case 150:
                    nombre = TextResources.꾔꽤();
                    descri = TextResources.꾔꽸();
                    break;
                case 160:
                    nombre = TextResources.꾔꾑();
                    descri = TextResources.꾔꾮();
                    break;
                case 170:
                    nombre = TextResources.꾔꾯();
                    descri = TextResources.꾔꾎();
                    break;
                case 180:
                    nombre = TextResources.꾔꽮();
                    descri = TextResources.꾔꿐();
                    break;
                case 190:
                    nombre = TextResources.꾔꾄();
                    descri = TextResources.꾔꿅();
                    break;
                case 200:
                    nombre = TextResources.꾔꽹();
                    descri = TextResources.꾔꾾();
                    break;
                case 210:
                    nombre = TextResources.꾔꿆();
                    descri = TextResources.꾔꽪();
                    break;
                // Any other value, including ones between the listed steps, gets the default
                // resource pair.
                default:
                    nombre = TextResources.꾔꽦();
                    descri = TextResources.꾔꾶();
                    break;
            }
        }

        /// <summary>
        /// Looks up the stored design for TipoDiseno: queries into a table with text built from
        /// resource pieces around the numeric TipoDiseno, takes the key of the first row as
        /// NUMERO_, and returns the result of Validar. Returns false when no row is found.
        /// </summary>
        private bool BuscarDiseno(ref EXPORTACIONES exp)
        {
            // exp is always replaced with a new instance, even when the query finds nothing.
            exp = new EXPORTACIONES(Entorno);
            DataTable tabla = new DataTable();
            string error = TextResources.꽭꾲();
            // The table name, error text and key column name come from resources; errors are
            // reported through error, which is not checked here.
            exp.Consultar(tabla, TextResources.꾔꿇() + Conversions.ToString((int)TipoDiseno) + TextResources.꾔꾠(), false, ref error, false, TextResources.꽲꾧());
            if (tabla.Rows.Count == 0) return false;
            // With several matching rows only the first row's key is used.
            exp.NUMERO_ = FuncionesComunes.NNInt32(RuntimeHelpers.GetObjectValue(tabla.Rows[0][TextResources.꽲꾧()]));
            // Validar decides whether the record counts as found, which is what LeerDisenoGuardado
            // and GuardarDiseno rely on.
            return exp.Validar();
        }

        /// <summary>
        /// Updates a loaded design with the current header values, finding its objects by the names
        /// ObtenerReporteClasico assigns: the title, subtitle, left footer text and logo. A missing
        /// object is skipped, and an empty field keeps the design's own text or image.
        /// </summary>
        private void AplicarCabeceraViva(Report report)
        {
            TextObject textObject = report.FindObject(TextResources.꾔꿗()) as TextObject;
            // The title is replaced only when Titulo is not null or empty.
            if (textObject != null && !string.IsNullOrEmpty(Titulo)) textObject.Text = Titulo;
            TextObject textObject2 = report.FindObject(TextResources.꾔꾱()) as TextObject;
            if (textObject2 != null)
            {
                textObject2.TextRenderType = TextRenderType.HtmlTags;
                // With a non-zero HojaInicial, numbering starts there and the subtitle is wrapped
                // in resource text even when Subtitulo is empty; otherwise the subtitle changes
                // only when it has text.
                if (FuncionesComunes.NNInt32(HojaInicial) != 0)
                {
                    report.InitialPageNumber = Conversions.ToInteger(HojaInicial);
                    textObject2.Text = TextResources.꾔꿙() + Subtitulo + TextResources.꾔꾗();
                }
                else if (!string.IsNullOrEmpty(Subtitulo)) textObject2.Text = Subtitulo;
            }
            TextObject textObject3 = report.FindObject(TextResources.꾔꿟()) as TextObject;
            // The left footer text is replaced only when PieDePagina has text.
            if (textObject3 != null && !string.IsNullOrEmpty(PieDePagina)) textObject3.Text = PieDePagina;
            PictureObject pictureObject = report.FindObject(TextResources.꾔꿌()) as PictureObject;
            // The logo is replaced only when Imagen is set.
            if (pictureObject != null && Imagen != null) pictureObject.Image = Imagen;
        }

        /// <summary>
        /// Records a named parameter for CargarParametros; a blank name is ignored, and adding a
        /// name again replaces its value and description.
        /// </summary>
        public void AgregarParametro(string nombre, object valor, string descripcion = "")
        {
            if (string.IsNullOrWhiteSpace(nombre)) return;
            // Null and DBNull become the sentinel string, so CargarParametros can always call
            // GetType on the value.
            if (valor == null || valor == DBNull.Value) valor = TextResources.꽭꾲();
            // The indexer assignment overwrites an existing entry instead of throwing on a
            // duplicate name.
            parametros_[nombre] = new ParametroDiseno
            {
                Valor = RuntimeHelpers.GetObjectValue(valor),
                Descripcion = descripcion
            };
        }

        /// <summary>
        /// Clears every recorded parameter; reports built afterwards get none from this instance.
        /// </summary>
        public void LimpiarParametros()
        {
            parametros_.Clear();
        }

        /// <summary>
        /// Turns a filter panel into report parameters: one per data-bearing control plus one
        /// summary of the applied filters. Layout-only controls are skipped, and a null panel adds
        /// nothing.
        /// </summary>
        public void AgregarParametrosDeFiltros(FilterPanel fp)
        {
            if (fp == null) return;
            // Copy of the panel's filters, used only to check which item names have a value.
            var items = new Dictionary<string, object>(fp.Filtros);
            foreach (DataItem item in fp.Items)
            {
                if (string.IsNullOrEmpty(item.Nombre)) continue;
                // The description is the label with one resource piece removed and trimmed.
                string descripcion = FuncionesComunes.NNString(item.Etiqueta).Replace(TextResources.꾔꾋(), TextResources.꽭꾲()).Trim();
                bool tiene = items.ContainsKey(item.Nombre);
                // The parameter shape depends on the control type.
                switch (item.TipoControl)
                {
                    // Buttons, spacers, grids, labels, blank lines, subtitles and images carry no
                    // value and add no parameter.
                    case TiposDeControl.eBoton:
                    case TiposDeControl.eEspacioBlanco:
                    case TiposDeControl.eGrilla:
                    case TiposDeControl.eLabel:
                    case TiposDeControl.eLineaEnBlanco:
                    case TiposDeControl.eSubTitulo:
                    case TiposDeControl.eImagen:
                        continue;
                    // Check boxes and radio buttons give a Boolean that is true only when the name
                    // is present in the filters and ValBoolean is set.
                    case TiposDeControl.eCheckBox:
                    case TiposDeControl.eRadioButton:
                        AgregarParametro(item.Nombre, tiene && item.ValBoolean, descripcion);
                        continue;
                    // Search boxes and combo boxes give two parameters: item[true] under the plain
                    // name, item[false] under the name plus a resource suffix; both are null when
                    // the name has no filter.
                    case TiposDeControl.eBuscador:
                    case TiposDeControl.eComboBox:
                        AgregarParametro(item.Nombre, tiene ? item[true] : null, descripcion);
                        AgregarParametro(item.Nombre + TextResources.꾔꾽(), tiene ? item[false] : null, descripcion + TextResources.꾔꾷());
                        continue;
                    // Every other control gives item[true], or null when the name has no filter.
                    default:
                        AgregarParametro(item.Nombre, tiene ? item[true] : null, descripcion);
                        continue;
                }
            }

            // Each applied filter becomes its key alone when its value equals the sentinel,
            // otherwise key, resource separator and value.
            var partes = fp.FiltrosAplicados.Select(f => Operators.CompareString(f.Value, TextResources.꽭꾲(), false) == 0 ? f.Key : f.Key + TextResources.꾆꿑() + f.Value);
            // The parts are joined with a resource separator into one parameter whose name and
            // description also come from resources.
            AgregarParametro(TextResources.꾔꾈(), string.Join(TextResources.꾔꿓(), partes), TextResources.꾔꾨());
        }

        /// <summary>
        /// Copies every recorded parameter into the report, creating any that the design lacks and
        /// overwriting the type and value of those that exist.
        /// </summary>
        private void CargarParametros(Report report)
        {
            foreach (KeyValuePair<string, ParametroDiseno> par in parametros_)
            {
                // A design may already declare the parameter; that instance is reused so its place
                // in the report is kept.
                FastReport.Data.Parameter parametro = report.Parameters.FindByName(par.Key);
                if (parametro == null)
                {
                    parametro = new FastReport.Data.Parameter(par.Key);
                    report.Parameters.Add(parametro);
                }
                // The type comes from the stored value, which AgregarParametro guarantees is never
                // null.
                parametro.DataType = par.Value.Valor.GetType();
                parametro.Value = RuntimeHelpers.GetObjectValue(par.Value.Valor);
                // The expression is reset so the value assigned here is the one the report uses.
                parametro.Expression = TextResources.꽭꾲();
                // An empty description leaves any description already in the design.
                if (Operators.CompareString(par.Value.Descripcion, TextResources.꽭꾲(), false) != 0) parametro.Description = par.Value.Descripcion;
            }
        }
    }
}
