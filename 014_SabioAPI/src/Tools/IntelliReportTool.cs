/*
 * Wraps a FastReport report and the DataSet that feeds it. Assigning Ds registers every table with
 * the report. Preview hides an empty withholdings page, fills the QR barcode from the Principal
 * and Empresa rows, adjusts text clipping, prepares the report and exports it to PDF in memory.
 * Dispose clears and releases the report, the tables and the string fields.
 */
using Comunes;
using FastReport;
using FastReport.Barcode;
using FastReport.Export.Pdf;
using Newtonsoft.Json;
using System.Data;
using System.Text;


namespace SabioAPI.Tools
{
    public class IntelliReportTool:IDisposable
    {
        public IParametrosHelper PH;

        /// <summary>
        /// Created lazily by Rep's getter on first access; Dispose tears it down and sets it back
        /// to null.
        /// </summary>
        private Report Rep_;
        private DataSet ds_;
        private bool disposed = false;

        public Report Rep
        {
            get
            {
                if (Rep_ == null)
                {
                    Rep_ = new Report();
                }
                return Rep_;
            }

            set
            {
                Rep_ = value;
            }
        }

        public DataSet Ds
        {
            get
            {
                return ds_;
            }

            // A non-null DataSet is registered with the current Rep, created here if needed, and
            // every table is enabled as a data source. Assign Rep first, because a report set
            // afterwards has none of these registrations.
            set
            {
                ds_ = value;
                if (Ds != null)
                {
                    Rep.RegisterData(Ds);
                    foreach (DataTable t in Ds.Tables)
                    { 
                        Rep.GetDataSource(t.TableName).Enabled = true; 
                    }
                }
            }
        }

        /// <summary>
        /// This class only clears these fields; Dispose sets them to null.
        /// </summary>
        public string Titulo;
        public string Destinatarios = "";
        public string CC = "";
        public string Asunto = "";
        public string Archivo = "";
        public string Body = "";

        private void ComprobarDatos()
        {
            // The second page is hidden when a Retenciones table exists with no rows and the
            // report has more than one page. Ds must be set, since its tables are read directly.
            if (Ds.Tables.Contains("Retenciones") && Ds.Tables["Retenciones"].Rows.Count == 0 && Rep.Pages.Count > 1)
            {
                Rep.Pages[1].Visible = false;
            }

            SetQR(Rep);
        }

        public void Preview(bool ModoDialog = false)
        {
            try
            { 
                // Order matters: data checks and QR come first, then the clipping adjustment,
                // which must hook AfterData before Prepare, then the PDF export. Any exception
                // along the way is caught and ignored.
                ComprobarDatos();

                FastReportRuntime.AjustarRecorteTexto(Rep);
                Rep.Prepare();

                PDFExport expPDF = new PDFExport();
                MemoryStream str = new MemoryStream();

                expPDF.Export(Rep, str);
            }
            catch (Exception)
            {
            }
        }

        private void SetQR(Report rep)
        {
            // The QR step applies only when the report contains an object named AfipQR, which is
            // cast to BarcodeObject.
            BarcodeObject qr = (BarcodeObject)rep.FindObject("AfipQR");

            if (qr != null)
            {
                string _url = "https://www.afip.gob.ar/fe/qr/?p=";
                // Needs Principal and Empresa tables with at least one row each; only the first
                // row of each is used.
                var dtr = Ds.Tables["Principal"].Rows[0];
                var dte = Ds.Tables["Empresa"].Rows[0];
                // Values pass through the FuncionesComunes null-mapping helpers, and hyphens are
                // stripped from both cuit strings before they are converted to Int64.
                var json = new { ver = 1, fecha = FuncionesComunes.NNDate(dtr["fecha"]).ToString("yyyy-MM-dd"), cuit = FuncionesComunes.NNInt64(FuncionesComunes.NNString(dte["cuit"]).Replace("-", "")), ptoVta = FuncionesComunes.NNInt32(dtr["boca"]), tipoCmp =FuncionesComunes.NNInt32(dtr["codform"]), nroCmp = FuncionesComunes.NNInt32(dtr["numcom"]), importe = FuncionesComunes.NNDecimal(dtr["totmon"]), moneda =FuncionesComunes.NNString(dtr["codmon"]), ctz =  FuncionesComunes.NNDecimal(dtr["tasa"]), tipoDocRec = FuncionesComunes.NNInt32(dtr["tipodocrec"]), nroDocRec = FuncionesComunes.NNInt64( FuncionesComunes.NNString(dtr["ccuit"]).Replace("-", "")), tipoCodAut = "E", codAut = FuncionesComunes.NNInt64(FuncionesComunes.NNString(dtr["nrocae"]))};
                string queryString = JsonConvert.SerializeObject(json);

                // The JSON text is encoded with Encoding.Default, then Base64-encoded and appended
                // to the fixed URL prefix.
                _url += Convert.ToBase64String(Encoding.Default.GetBytes(queryString));

                // The same URL is used both as the barcode content and as a clickable hyperlink.
                qr.Text = _url;
                qr.Hyperlink.Kind = HyperlinkKind.URL;
                qr.Hyperlink.Value = _url;
            }

        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing; from the finalizer (disposing
            // false), only the flag is set and no managed object is touched.
            if (!disposed)
            {
                if (disposing)
                {
                    if (Rep_ != null)
                    {
                        try
                        {
                            // Teardown order is: clear the dictionary, dispose the pages from last
                            // to first, then clear the report. Errors in these steps are swallowed
                            // so that Rep_.Dispose below still runs.
                            Rep_.Dictionary.Clear();
                            if (Rep_.Pages != null && Rep_.Pages.Count > 0)
                            {
                                for (int i = Rep_.Pages.Count - 1; i >= 0; i--)
                                {
                                    try
                                    {
                                        Rep_.Pages[i].Dispose();
                                    }
                                    catch { }
                                }
                            }
                            Rep_.Clear();
                        }
                        catch { }

                        Rep_.Dispose();
                        Rep_ = null;
                    }

                    if (ds_ != null)
                    {
                        try
                        {
                            if (ds_.Tables != null)
                            {
                                // Each table's rows are cleared before the DataSet itself is
                                // disposed.
                                for (int i = ds_.Tables.Count - 1; i >= 0; i--)
                                {
                                    ds_.Tables[i].Clear();
                                }
                            }
                        }
                        catch { }

                        ds_.Dispose();
                        ds_ = null;
                    }
                    PH = null;
                    Titulo = null;
                    Destinatarios = null;
                    CC = null;
                    Asunto = null;
                    Archivo = null;
                    Body = null;
                }
                disposed = true;
            }
        }

        ~IntelliReportTool()
        {
            Dispose(false);
        }
    }
}
