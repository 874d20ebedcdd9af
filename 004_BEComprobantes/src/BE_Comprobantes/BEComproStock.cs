/*
 * Builds, validates, saves and deletes stock remitos made of a MOV_ARTICULOS header and a detail
 * DataTable, and updates MOVNOCONTABLES records and their DETMOVNC lines for picking positions and
 * states. Detail rows enter through DtDetalles, the AddArt overloads, AddArtFromAPI or a CSV/XLSX
 * import, and ValidarGrabacion checks and completes them before Grabar writes the header, details
 * and serial movements. For a transfer, Grabar then saves a second BEComproStock over the same
 * detail table and moves dispatch lots to the destination deposit. The order methods read
 * StockHelper.DtPed and a rules table, keeping running totals in their rows. Entity objects kept
 * as fields are reused, so their values carry over between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using SylaVel;
using Comunes;
using UtilData;
using BE_Stock;
using OfficeOpenXml;

namespace BE_Comprobantes
{
    /// <summary>
    /// Members used here but not declared in this class, such as Com, Tal, Codigo, Letra,
    /// NoAtomico, PtoVta, ConNrosSerie, NoDuplicarArticulos and VerUbicacionXLinea, decide which
    /// branches Grabar and ValidarGrabacion take. An instance holds the header, the detail table
    /// and the helper objects of one remito between calls, so it should not be shared by two saves
    /// at once.
    /// </summary>
    public class BEComproStock : BEComprobantes
    {
        //Me indica que el usuario esta modificando una remito de stock.
        public int modificandoId;

        /// <summary>
        /// Created on the first read of StockHelper and then reused, so the DtPed table and the
        /// stock queries it offers are shared by every method of this instance.
        /// </summary>
        private BE_Stock.BEStock? stockHelper_;

        /// <summary>
        /// Backing fields for MovSeriales, Articulo and Serial. Each is created on first read and
        /// reused afterwards, so the values a method sets on one of them stay there for the next
        /// method that reads it.
        /// </summary>
        private MOVSERIALESART movSer_;
        private ARTICULOS articulo_;
        private SERIALES serial_;

        /// <summary>
        /// Before a save, only ContraCom.Com is validated. Grabar then assigns a new instance to
        /// write the contra header, so other values set on the old one are not used.
        /// </summary>
        private BEComproStock contraCom_;
        /// <summary>
        /// Kept as null until it is read. Grabar treats a save as a transfer only when this is
        /// non-empty, Com.CONTRA_ is non-empty and NroDepDest is non-zero.
        /// </summary>
        private string nroContraComp_;

        /// <summary>
        /// Cached detail table returned by DtDetalles. During a transfer save the same DataTable
        /// object is handed to the contra-document, so row changes made through either instance are
        /// seen by both.
        /// </summary>
        private DataTable dtDetalles_;

        /// <summary>
        /// Creates the header, deposit, user, article and serial entities up front, all on the same
        /// EN, so Grabar and ValidarGrabacion can use them without null checks. The remaining
        /// helpers (StockHelper, MovSeriales, ContraCom) are created on demand.
        /// </summary>
        public BEComproStock(Entorno EN)
            : base(EN)
        {
            MovArticulos = new MOV_ARTICULOS(EN);
            Deposi = new DEPOSITOS(EN);
            Usuario = new USUARIOS(EN);
            Articulo = new ARTICULOS(EN);
            Serial = new SERIALES(EN);
        }

        public BE_Stock.BEStock StockHelper
        {
            get
            {
                // Created only once. Later reads return the same object and its state.
                if (stockHelper_ == null)
                {
                    stockHelper_ = new BE_Stock.BEStock(EN);
                }
                return stockHelper_;
            }
        }

        public MOV_ARTICULOS MovArticulos { get; set; }

        public DEPOSITOS Deposi { get; set; }

        public USUARIOS Usuario { get; set; }

        /// <summary>
        /// SetArticulo, ValidarGrabacion and AddArtFromAPI all set CODIGO_ on this object and call
        /// Validar. After a validation loop it therefore holds the article of the last row checked,
        /// and AddArtFromAPI relies on it still holding the article that SetArticulo just loaded.
        /// </summary>
        public ARTICULOS Articulo
        {
            get
            {
                if (articulo_ == null) articulo_ = new ARTICULOS(EN);

                return articulo_;
            }
            set
            {
                articulo_ = value;
            }
        }

        /// <summary>
        /// SetArticulo copies NUMINT_ and SERIAL_ from this object into a row as they stand, and
        /// ValidarGrabacion loads it again for each row. What a new row receives therefore depends
        /// on the last call that touched the serial.
        /// </summary>
        public SERIALES Serial
        {
            get
            {
                if (serial_ == null) serial_ = new SERIALES(EN);

                return serial_;
            }
            set
            {
                serial_ = value;
            }
        }

        /// <summary>
        /// Grabar replaces this with a new DET_MOV_ARTICULOS for every detail row it writes. After
        /// a save it holds the last detail written, and its NUMERO_ is what the serial movement of
        /// that row points to.
        /// </summary>
        public DET_MOV_ARTICULOS DetMovArt { get; set; }

        /// <summary>
        /// A single instance serves every serial movement in a save. Grabar sets only NROSER_ and
        /// MOVART_ before each Agregar, so any other fields keep their earlier values.
        /// </summary>
        public MOVSERIALESART MovSeriales
        {
            get
            {
                if (movSer_ == null) movSer_ = new MOVSERIALESART(EN);

                return movSer_;
            }
            set
            {
                movSer_ = value;
            }
        }

        public BEComproStock ContraCom
        {
            get
            {
                // On a new instance the getter builds an empty BEComproStock. Grabar validates its
                // Com before assigning a fresh one.
                if (contraCom_ == null) contraCom_ = new BEComproStock(EN);

                return contraCom_;
            }

            set
            {
                contraCom_ = value;
            }
        }

        public string NroContraCom
        {
            get
            {
                // Turning null into "" makes a new instance report no contra number. The nested
                // Grabar that saves the contra-document therefore sees compEsContraco as false and
                // does not start another transfer.
                if (nroContraComp_ == null) nroContraComp_ = "";

                return nroContraComp_;
            }
            set
            {
                nroContraComp_ = value;
            }
        }

        /// <summary>
        /// When non-zero, Grabar writes this location into UBICAR_ of every detail row before
        /// saving the contra-document. When zero and VerUbicacionXLinea is set, Grabar fills it
        /// with the location number it reads for NroDepDest.
        /// </summary>
        public int UbicacionDestino { get; set; }

        /// <summary>
        /// Destination deposit of a transfer. It must be non-zero for Grabar to save a
        /// contra-document, and it becomes the contra header's DEPOSI_ and the DEPOSI_ of every
        /// dispatch lot created by MoverDespacho.
        /// </summary>
        public int NroDepDest { get; set; }

        /// <summary>
        /// Works in three modes. A non-null dtDetalle replaces the cached table and is returned as
        /// is. A non-zero nAsi always re-queries the rows of that internal number, even when a
        /// table is cached. Otherwise the cached table is returned, and a query is made only when
        /// none exists yet.
        /// </summary>
        public DataTable DtDetalles(int nAsi = 0, DataTable? dtDetalle = null)
        {
            if (dtDetalle != null)
            {
                dtDetalles_ = dtDetalle;
                return dtDetalles_;
            }
            if (dtDetalles_ == null || nAsi != 0)
            {
                // Genero la consulta
                string sSQL;
                // The NNString call adds "" in both cases of its ternary, so the filter is just
                // nroint_ equal to nAsi. For example, nAsi 150 reads every MOV_ARTICULOS row whose
                // nroint_ is 150.
                if (nAsi != 0) sSQL = "select aliqiva_ as CODALI, mov_art.*  from " + this.MovArticulos.TABLA_ + " mov_art where nroint_=" + nAsi.ToString() + "/*And*/ " + Comunes.FuncionesComunes.NNString(nAsi == 0 ? "" : "");
                else sSQL = "select aliqiva_ as CODALI, mov_art.*  from " + this.MovArticulos.TABLA_ + " mov_art where 1=" + nAsi.ToString() + Comunes.FuncionesComunes.NNString(nAsi == 0 ? "/*And*/ " : "");

                dtDetalles_ = EN.Query(sSQL);
            }
            return dtDetalles_;
        }

        /// <summary>
        /// Uses reflection to make one column for each public instance property of T and one row
        /// for each item. Columns added only by name are of type string, so property values are
        /// stored as text.
        /// </summary>
        public DataTable ToDataTable<T>(IEnumerable<T> items)
        {
            DataTable tb = new DataTable(typeof(T).Name);

            // Get all the properties
            PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo prop in props)
            {
                // Setting column names as Property names
                tb.Columns.Add(prop.Name);
            }
            object? []? values;
            foreach (T item in items)
            {
                values = new object[props.Length];
                // The values array follows the order of props, so each value lands in the column
                // made from the same property.
                for (int i = 0; i < props.Length; i++)
                {
                    //inserting property values to datatable rows
                    values[i] = props[i].GetValue(item, null);
                }
                tb.Rows.Add(values);
            }
            return tb;
        }

        /// <summary>
        /// Select() with no filter returns every row. The groups are passed to ToDataTable with T
        /// as IGrouping&lt;string, DataRow&gt;, whose only property is Key, so the result has one
        /// Key column and one row per distinct value, and the grouped rows are not copied. For
        /// example, the values A, B, A give two rows, A and B. The field must hold strings or
        /// nulls, or Field&lt;string&gt; throws.
        /// </summary>
        public DataTable GroupBy(string fieldName, DataTable table)
        {
            var rows = table.Select();
            var groups = rows.GroupBy(x => x.Field<string>(fieldName));

            return ToDataTable(groups);
        }

        /// <summary>
        /// Picks the reader from the format text: "CSV" splits on commas, "CSV (;)" splits on
        /// semicolons and "XLSX" reads a workbook. Any other text returns an empty table with no
        /// columns. Errors from either reader are wrapped once more here.
        /// </summary>
        public DataTable LeerArchivo(string FileName, string formato)
        {
            DataTable dtret = new DataTable();
            try
            {
                if (formato == "CSV")
                {
                    dtret = LeerArch(FileName, ',');
                }
                else if (formato == "XLSX")
                {
                    dtret = LeerArchivoXLSX(FileName);
                }
                else if (formato == "CSV (;)")
                {
                    dtret = LeerArch(FileName, ';');
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error al querer leer el archivo CSV", ex);
            }

            return dtret;
        }

        /// <summary>
        /// Reads only the first worksheet. Row 1 supplies the column names and every later row up
        /// to the sheet's last used row becomes a DataRow, with each cell stored as its displayed
        /// text rather than its raw value.
        /// </summary>
        private DataTable LeerArchivoXLSX(string FileName)
        {
            DataTable dtret = new DataTable();
            try
            {
                using (var package = new ExcelPackage())
                {
                    // The stream is closed right after Load, so the file is not held open while
                    // the cells are read.
                    using (var stream = File.OpenRead(FileName))
                    {
                        package.Load(stream);
                    }

                    ExcelWorksheet worksheet = package.Workbook.Worksheets.First();
                    // Creamos las columnas y las filas del DataTable
                    // Encabezados
                    foreach (var firstRowCell in worksheet.Cells[1, 1, 1, worksheet.Dimension.End.Column])
                    {
                        dtret.Columns.Add(firstRowCell.Text);
                    }
                    // Data starts at row 2 because row 1 held the headers. The loop bounds come
                    // from Dimension, so a sheet with no used cells fails here and is reported
                    // through the catch.
                    for (int rowNum = 2; rowNum <= worksheet.Dimension.End.Row; rowNum++)
                    {
                        var wsRow = worksheet.Cells[rowNum, 1, rowNum, worksheet.Dimension.End.Column];
                        DataRow row = dtret.NewRow();
                        foreach (var cell in wsRow)
                        {
                            // Worksheet columns are numbered from 1 and DataTable columns from 0,
                            // so worksheet column 3 is written to index 2.
                            row[cell.Start.Column - 1] = cell.Text;
                        }
                        dtret.Rows.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(@"Error al querer leer el archivo XLSX", ex);
            }

            return dtret;
        }

        /// <summary>
        /// Reads the whole file into memory and treats the first line as headers. Each field is
        /// split on the delimiter alone, with no handling of quotes. An empty file gives an empty
        /// table with no columns.
        /// </summary>
        private DataTable LeerArch(string FileName, char delimitador)
        {
            DataTable dtret = new DataTable();
            try
            {
                // Obtenemos todas las líneas del archivo
                string[] txtLeido = File.ReadAllLines(FileName);
                if (txtLeido.Length > 0)
                {
                    //Creo las columnas obteniendolas de la primera fila

                    // Creamos las columnas del DataTable
                    string[] first = txtLeido[0].Split(delimitador);
                    foreach (string columna in first)
                    {
                        dtret.Columns.Add(new DataColumn(columna));
                    }

                    //Hacemos un For para que recorra todos los registros, inciando en el registro 1
                    for (int i = 1; i < txtLeido.Length; i++)
                    {
                        string[] leidoFull = txtLeido[i].Split(delimitador);
                        DataRow row = dtret.NewRow();
                        int indice = 0;
                        // Fields are assigned by header position. A line with more fields than the
                        // header ignores the extras. A line with fewer fields, such as "x,y" under
                        // a three-column header, runs past the end of leidoFull, and the exception
                        // is wrapped by the catch.
                        foreach (string columna in first)
                            row[columna] = leidoFull[indice++];

                        dtret.Rows.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error al querer leer el archivo CSV", ex);
            }

            return dtret;
        }

        // Setea
        public void SetearDatos(int nInt, string newCod = "")
        {
            try
            {
                MovArticulos.NROINT_ = nInt;
                if (MovArticulos.Validar())
                {
                    if (!string.IsNullOrEmpty(newCod) && newCod != "")
                        Codigo = newCod;
                    else
                    {
                        Codigo = MovArticulos.COMPRO_;
                        modificandoId = nInt;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error al querer realizar la grabación del comprobante", ex);
            }
        }

        /// <summary>
        /// Returns the trimmed Com.LETRA_, or "X" when that is empty or only spaces. For example, "
        /// A " gives "A" and "  " gives "X".
        /// </summary>
        public string GetLetra()
        {
            if (string.IsNullOrEmpty(Com.LETRA_.Trim())) return "X";
            else return Com.LETRA_.Trim();
        }

        // Grabar
        public int Grabar(ref string strErr)
        {
            // Normal save, not a zero adjustment. Returns the saved internal number, or 0 with the
            // reason in strErr.
            return this.Grabar(ref strErr, false);
        }

        // Grabar
        public int Grabar()
        {
            // Same as the overload above, but the error text is discarded, so a caller only learns
            // whether the result is 0.
            string strErr = "";
            return this.Grabar(ref strErr, false);
        }

        /// <summary>
        /// Validates first, then inserts the header, each detail with its serial movement and
        /// dispatch move, and for a transfer the contra-document, then audit and change-log
        /// records. It returns the header's NROINT_, or 0 when validation fails or any step throws.
        /// When NoAtomico is false the work runs in a transaction that is rolled back on error.
        /// When it is true, commit and rollback are left to the caller.
        /// </summary>
        public int Grabar(ref string strErr, bool EsAjusteACero)
        {
            int retval = 0;
            try
            {
                // When EN.Worker is set, a pending cancellation stops the save before anything is
                // written, and the catch turns it into a 0 result with the message in strErr.
                // Progress is reported only when the save continues.
                if (EN.Worker != null)
                {
                    if (EN.Worker.CancellationPending)
                        throw new Exception("Cancelado por el usuario.");
                }

                if (EN.Worker != null)
                {
                    EN.Worker.ReportProgress(0, "Grabando comprobante " + Com.CODIGO_ + "...");
                }

                // ValidarGrabacion
                if (ValidarGrabacion(ref strErr))
                {
                    // Inicio de transacción
                    if (!this.NoAtomico)
                    {
                        // The transaction opens only after ValidarGrabacion has passed, so a
                        // rejected remito never opens one.
                        EN.DB.InicioTransaccion();
                    }

                    // Only for a document whose Com.TIPNUM_ is 2 with no talonario point of sale,
                    // letter or number set, and a typed NROCOM_. The talonario is looked up from
                    // NROCOM_, and its generator is then advanced by one.
                    if (Com.TIPNUM_ == 2 && Tal.BOCA_ == 0 && string.IsNullOrEmpty(this.Letra) && Tal.NUMERO_ == 0
                        && MovArticulos.NROCOM_ != "")
                    {
                        string sQuery = null;
                        TALONARIOS talonario = new TALONARIOS(EN);
                        // The letter is the last character of NROCOM_ and the point of sale is its
                        // first four. For example, "00010000123A" asks for letter "A" and point of
                        // sale 1, matching the format that AjustarStkPosicion builds.
                        talonario.dt = this.ConsultarTalonarios(MovArticulos.COMPRO_, FuncionesComunes.Right(MovArticulos.NROCOM_, 1), Comunes.FuncionesComunes.NNInt32(FuncionesComunes.Left(MovArticulos.NROCOM_, 4)), 0);
                        if (talonario.dt.Rows.Count > 0)
                        {
                            // The generator name is "GN_" followed by the talonario's COMPRO_. A
                            // result of 0 or less, or no talonario row at all, aborts the save.
                            sQuery = "GN_" + Comunes.FuncionesComunes.NNString(talonario.dt.Rows[0]["COMPRO_"]);
                            if (EN.DB.Gen_ID(sQuery, 1) <= 0)
                            {
                                throw new Exception("Error al querer obtener el generador " + sQuery);
                            }
                        }
                        else
                        {
                            throw new Exception("No se pudo concretar la grabación debido a que no tiene permisos para actualizar el talonario.");
                        }
                        talonario = null;
                    }

                    // A transfer needs all three: a contra code on Com, a contra number and a
                    // destination deposit. Dispatch lots move only for an outgoing transfer, where
                    // Com.SIGSTK_ is "-".
                    bool compEsContraco = (this.Com.CONTRA_ != "" && !string.IsNullOrEmpty(this.NroContraCom) && this.NroDepDest != 0);
                    bool muevoDespacho = (compEsContraco && this.Com.SIGSTK_ == "-");

                    if (compEsContraco)
                    {
                        if (!this.ContraCom.Com.Validar())
                        {
                            throw new Exception("El contracomprobante seleccionado " + ContraCom.Com.CODIGO_  + " no puede utilizarse en éste comprobante.");
                        }

                        // Gen_ID is asked for a step of 2 and the header takes the result minus
                        // one. The contra header later takes NROINT_ + 1, so both numbers come
                        // from a single generator call. For example, a result of 501 gives 500
                        // here and 501 for the contra header.
                        MovArticulos.NROINT_ = (EN.DB.Gen_ID("GEMOVDEP", 2) - 1);
                        MovArticulos.NROCON_ = (MovArticulos.NROINT_ + 1);
                        MovArticulos.INTDEP_ = MovArticulos.NROINT_;
                        MovArticulos.NRODEP_ = EN.Usuario.DEPOSI_;
                    }
                    else
                    {
                        // A non-transfer keeps an NROINT_ or NROCON_ already set and draws only
                        // missing numbers, with a step of 1. When nothing is set, NROCON_ equals
                        // the new NROINT_. NRODEP_ and INTDEP_ are overwritten in both branches.
                        MovArticulos.NROINT_ = FuncionesComunes.NNInt32((MovArticulos.NROINT_ == 0 ? EN.DB.Gen_ID("GEMOVDEP", 1) : MovArticulos.NROINT_));
                        MovArticulos.NROCON_ = FuncionesComunes.NNInt32((MovArticulos.NROCON_ == 0 ? MovArticulos.NROINT_ : MovArticulos.NROCON_));
                        MovArticulos.NRODEP_ = EN.Usuario.DEPOSI_;
                        MovArticulos.INTDEP_ = MovArticulos.NROINT_;
                    }

                    // COMPRO_ falls back to Codigo and RESPON_ falls back to the current user.
                    // Both keep values a caller set earlier, while FECMOD_ and HORMOD_ are always
                    // replaced with the server date and time.
                    if (string.IsNullOrEmpty(MovArticulos.COMPRO_))
                    {
                        MovArticulos.COMPRO_ = Codigo;
                    }
                    if (MovArticulos.RESPON_==0)  MovArticulos.RESPON_ = EN.Usuario.NUMERO_;
                    MovArticulos.FECMOD_ = EN.FechaServer();
                    MovArticulos.HORMOD_ = EN.HoraServer();

                    // The header is inserted before the details because each detail row needs
                    // MovArticulos.NROINT_. A failed insert throws, so no detail is written.
                    if (!MovArticulos.Agregar(false, ref strErr))
                    {
                        throw new Exception("No se pudo agregar los datos del remito: " + strErr);
                    }
                    this.GetProximoNro(1, 0, false);

                    // Detalles
                    foreach (DataRow row in this.DtDetalles().Rows)
                    {
                        // A fresh detail object per row keeps NUMERO_ and the other fields from
                        // leaking between rows.
                        DetMovArt = new DET_MOV_ARTICULOS(EN);
                        DetMovArt.NROINT_ = MovArticulos.NROINT_;
                        // Tables that came from MOV_ARTICULOS carry ARTICU_, while rows added
                        // through AddArt(string, …) fill CODIGO_. The column present in the table
                        // decides which one holds the article code.
                        DetMovArt.ARTICU_ = (this.DtDetalles().Columns.Contains("ARTICU_") ? FuncionesComunes.NNString(row["ARTICU_"]) : FuncionesComunes.NNString(row["CODIGO_"]));
                        DetMovArt.CANTID_ = FuncionesComunes.NNDecimal(row["COLCANTID_"]);
                        DetMovArt.CTRCOM_ = FuncionesComunes.NNInt32(row["CTRCOM_"]);
                        DetMovArt.UBICAR_ = FuncionesComunes.NNInt32(row["UBICAR_"]);

                        // A zero adjustment records the row quantity itself as physical stock.
                        // Other saves record the stock StockHelper reports for the article in the
                        // header's DEPOSI_, read after the header and earlier details were
                        // inserted.
                        if (EsAjusteACero)
                        {
                            DetMovArt.STKFIS_ = DetMovArt.CANTID_;
                        }
                        else
                        {
                            DetMovArt.STKFIS_ = StockHelper.ObtenerStockFisico(DetMovArt.ARTICU_, (int)MovArticulos.DEPOSI_, 0);
                        }

                        if (!DetMovArt.Agregar(false, ref strErr))
                        {
                            throw new Exception("Error al querer agregar los datos del detalle a los datos del remito: " + strErr);
                        }
                        // The new detail number is written back into the row, so the caller's
                        // table shows which stored detail each row became.
                        row["NUMINT_"] = DetMovArt.NUMERO_;

                        // Movimientos de seriales
                        if (ConNrosSerie)
                        {
                            // A serial movement is written only when the remito handles serials,
                            // the row is marked CONSER_ and it carries a non-zero NROSER_. Rows
                            // without a serial skip this block.
                            if (FuncionesComunes.NNBoolean(row["CONSER_"]) && FuncionesComunes.NNInt32(row["NROSER_"]) != 0)
                            {
                                MovSeriales.NROSER_ = FuncionesComunes.NNInt32(row["NROSER_"]);
                                MovSeriales.MOVART_ = DetMovArt.NUMERO_;
                                if (!MovSeriales.Agregar(false, ref strErr))
                                {
                                    throw new Exception("Error al querer grabar el serial " + Convert.ToString(MovSeriales.NROSER_));
                                }

                                // Since && binds tighter than ||, the check below rejects negative
                                // serial stock unless this is a transfer whose Com.SIGSTK_ is "+",
                                // and rejects stock above 1 unless this is a transfer whose
                                // Com.SIGSTK_ is "-". For example, stock 2 is rejected on a plain
                                // remito but accepted on an outgoing transfer.
                                decimal stkFisico = StockHelper.ObtenerStockFisicoPorSerial(MovSeriales.NROSER_);
                                if (stkFisico < 0 && //Es una mírcoles de ventas.
                                    (!compEsContraco || Com.SIGSTK_ != "+") || stkFisico > 1 && //Es una micorles de compras.
                                    (!compEsContraco || Com.SIGSTK_ != "-"))
                                {
                                    throw new Exception("Error de guardado, el stock resultante es un valor no aceptado: " + FuncionesComunes.NNString(stkFisico));
                                }
                            }
                        }

                        // Si es un el comprobante es una transferencia, entonces hago la parte de desapcho.
                        if (muevoDespacho)
                        {
                            //Muevo el despacho actual a un serial a nivel despachos con el depósito del contracomprobante.
                            bool b = this.MoverDespacho(DetMovArt.ARTICU_, FuncionesComunes.NNInt32(DetMovArt.CANTID_), MovArticulos.DEPOSI_, this.NroDepDest, ref strErr);
                            // A failed dispatch move throws, so the whole save ends in the catch
                            // with 0 and, when atomic, a rollback of the header and details
                            // already written.
                            if (!b)
                            {
                                throw new Exception("Error al querer mover el despecho: " + strErr);
                            }
                        }
                    }

                    // Cabecera del contracomprobante
                    if (compEsContraco)
                    {
                        // A new instance is used so that no state from the earlier ContraCom
                        // reaches the contra save. The contra header copies date, responsible
                        // user, observation and NRODEP_ from this header, with DEPOSI_ set to
                        // NroDepDest.
                        ContraCom = new BEComproStock(EN);
                        ContraCom.Codigo = this.Com.CONTRA_;

                        //El número interno estará un número arriba para que me maneje más facil como clave.
                        ContraCom.MovArticulos.NROINT_ = (MovArticulos.NROINT_ + 1);
                        ContraCom.MovArticulos.COMPRO_ = ContraCom.Codigo;
                        ContraCom.MovArticulos.NROCOM_ = this.NroContraCom;
                        // The contra header's NROCON_ is its own internal number and its INTDEP_
                        // is 0, whereas this header's INTDEP_ equals its NROINT_.
                        ContraCom.MovArticulos.NROCON_ = ContraCom.MovArticulos.NROINT_;
                        ContraCom.MovArticulos.INTDEP_ = 0;
                        ContraCom.MovArticulos.DEPOSI_ = FuncionesComunes.NNInt16(this.NroDepDest);
                        ContraCom.MovArticulos.RESPON_ = MovArticulos.RESPON_;
                        ContraCom.MovArticulos.FECHA_ = MovArticulos.FECHA_;
                        ContraCom.MovArticulos.OBSERV_ = MovArticulos.OBSERV_;
                        ContraCom.MovArticulos.NRODEP_ = MovArticulos.NRODEP_;
                        ContraCom.NoAtomico = this.NoAtomico;
                        ContraCom.Letra = this.Letra;
                        // Passes the same DataTable object, not a copy, so the contra-document
                        // saves exactly these rows, including the NUMINT_ values written back
                        // above.
                        ContraCom.DtDetalles(0, this.dtDetalles_);
                                
                        // These updates go through this instance's table, which is the one just
                        // handed to ContraCom. The contra details are therefore saved at the
                        // destination location, while this header's details were already written
                        // with their original UBICAR_.
                        if (this.UbicacionDestino != 0)
                        {
                            foreach (DataRow row in DtDetalles().Rows)
                            {
                                row["UBICAR_"] = this.UbicacionDestino;
                            }
                        }
                        else if (VerUbicacionXLinea)
                        {
                            // The destination location is read by deposit number and then stored
                            // in UbicacionDestino, so a second save on this instance would take
                            // the branch above.
                            this.UbicacionDestino = this.EN.DB.GetNumber("select NUMERO_ from UBICACI where DEPOSI_ = " + this.NroDepDest);
                            foreach (DataRow row in DtDetalles().Rows)
                            {
                                row["UBICAR_"] = this.UbicacionDestino;
                            }
                        }
                        
                        // The nested save runs ValidarGrabacion and its own header and details
                        // with the same NoAtomico setting. Its empty NroContraCom keeps it from
                        // starting another transfer. A 0 result throws here, sending this save to
                        // its catch.
                        if (ContraCom.Grabar(ref strErr) == 0)
                        {
                            throw new Exception("No fue posible contraguardar el comprobante por el error: " + strErr);
                        }
                    }

                    retval = MovArticulos.NROINT_;

                    // Audit text has the form code|label|shown number@observation$. For example,
                    // code RS, label Remito, number 0001-00000045 and observation "ok" give
                    // "RS|Remito|0001-00000045@ok$".
                    string sObs = (Com.CODIGO_ + '|' + Com.LABEL_ + '|' + this.NroComMostrar + '@' + MovArticulos.OBSERV_ + '$');
                    EN.GraboTran(Com.TABLA_, "", (short)MovArticulos.NRODEP_, MovArticulos.NROINT_, Com.CODIGO_, 2, sObs, (int)PtoVta, 0);
                    string sDatos = "COMPRO_:" + MovArticulos.COMPRO_ + "-NROINT_: " + retval.ToString() +
                        "-DEPOSI_: " + MovArticulos.DEPOSI_.ToString() + "-OBSERV_: " + MovArticulos.OBSERV_ + "-CONTRA_: " + NroContraCom;

                    retval = MovArticulos.NROINT_;

                    //Registro de cambios.
                    EN.GrabarLog(EN.UseCase, sDatos, MovArticulos.NROINT_, "");
                    // Commit only after header, details, contra-document, audit and log have all
                    // succeeded.
                    if (!this.NoAtomico)
                    {
                        EN.DB.FinTransaccion();
                    }    
                }
                else
                {
                    // On a failed validation no transaction was opened, and strErr already holds
                    // the reason set by ValidarGrabacion.
                    Comunes.MyLogger.logger.Error("No se pudo realizar la grabación. Valide los datos nuevamente.");
                    retval = 0;
                }
            }
            catch (Exception ex)
            {
                // Every failure after validation ends here. The error is written to the file log
                // and to the change log with the header number reached so far, strErr takes the
                // message, and the method returns 0.
                if (!this.NoAtomico)
                {
                    EN.DB.RollbackTransaccion();
                }
                // Dejo el archivo de log, para ver si de alguna manera se puede grabar aun sin detalles y más adelante recuperar los
                // datos de la cabecera.
                FuncionesComunes.WriteLog(ex, "Error al querer grabar el encabezado del remito: " + MovArticulos.COMPRO_ + "-" + retval.ToString());
                strErr = ex.Message;

                string sObs = "Error al querer grabar el remito: " + ex.Message + "." + '|' + MovArticulos.COMPRO_ + '|' + Com.LABEL_ + '|' + this.NroComMostrar + '@' + MovArticulos.OBSERV_ + '$';
                EN.GrabarLog(EN.UseCase, sObs, MovArticulos.NROINT_, "");

                retval = 0;
            }
            return retval;
        }

        /// <summary>
        /// Deletes the remito given by id, or the one already loaded when id is 0, together with
        /// its details. It checks each serial involved and writes an elimination audit record. It
        /// returns true on success and false on any error, without giving the reason.
        /// </summary>
        public bool Eliminar(int id = 0)
        {
            bool retval  ;
            try
            {
                // Unlike Grabar, this always opens its own transaction, whatever NoAtomico holds.
                EN.DB.InicioTransaccion();

                if (id != 0)
                {
                    MovArticulos.NROINT_ = id;
                }

                MovArticulos.Validar();

                // The serial numbers are read before the details are deleted, because afterwards
                // there would be nothing left to read them from.
                DataTable dt = EN.Query("select nroser_ from " + DET_MOV_ARTICULOS.TABLA +
                    " where nroint_=" + FuncionesComunes.SQLNumero(MovArticulos.NROINT_) + "");

                if (!EN.DB.Execute("DELETE FROM " + DET_MOV_ARTICULOS.TABLA +
                    " WHERE NROINT_=" + FuncionesComunes.SQLNumero(MovArticulos.NROINT_) + "")) {
                    throw new Exception("Error al querer eliminar el detalle.");
                }

                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        EN.DB.ClearAllParameters();
                        EN.DB.AddParameter("iNumero", row["nroser_"], null);
                        // Each serial's stock is computed after the detail delete inside the
                        // transaction. A value below 0 or above 1 throws, and the catch rolls back
                        // the whole deletion.
                        decimal stkFisico = (decimal)EN.GetNumber("select FIS_SERIE(:iNumero) from dual");
                        if (stkFisico < 0 || stkFisico > 1)
                        {
                            throw new Exception("El stock resultante es un valor no aceptado: " + FuncionesComunes.NNString(stkFisico));
                        }
                    }
                }

                // The document type is loaded only to choose the audit mode: 1 when PRESUP_ is 0,
                // otherwise 2.
                COMPROBANTES compro = new COMPROBANTES(EN);
                compro.CODIGO_ = MovArticulos.COMPRO_;
                compro.Validar();

                // The point of sale passed to the audit is the value of the first four characters
                // of NROCOM_. For example, "00030000012X" gives 3.
                EN.GraboTran(compro.TABLA_, "ELI_", (short)MovArticulos.NRODEP_, MovArticulos.NROINT_,
                    MovArticulos.COMPRO_, FuncionesComunes.NNInt32(compro.PRESUP_ == 0 ? 1 : 2),
                    "ELIMINACION DE: " + MovArticulos.COMPRO_ + '|' + MovArticulos.NROCOM_ + '|' + FuncionesComunes.NNString(MovArticulos.OBSERV_).Trim(' '),
                    FuncionesComunes.NNInt32(FuncionesComunes.Val(FuncionesComunes.Left(MovArticulos.NROCOM_, 4))), 0);

                //COMPROBANTES -> Por tabla de comprobantes se identifica el modo de ingreso del comprobante (tipo de
                //ingreso automatico o manual) => tabla de auditoria.

                if (!MovArticulos.Eliminar())
                {
                    throw new Exception("Error al querer eliminar los datos del remito.");
                }
                // The commit is reached only after the details, serial checks, audit record and
                // header delete have all succeeded.
                EN.DB.FinTransaccion();
                retval=  true;
            }
            catch (Exception)//Imposible eliminar
            {
                EN.DB.RollbackTransaccion();
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// Loads the article named by the row's ARTICU_ or CODIGO_ and copies its description,
        /// location and serial flag, plus Serial's current NUMINT_ and SERIAL_, into the row. It
        /// returns true whether or not the article was found, and false only when something throws,
        /// such as a missing column.
        /// </summary>
        public bool SetArticulo(DataRow row)
        {
            try
            {
                // Obtenemos los datos del artículo
                Articulo.CODIGO_ = DtDetalles().Columns.Contains("ARTICU_") ? FuncionesComunes.NNString(row["ARTICU_"]) : FuncionesComunes.NNString(row["CODIGO_"]);
                bool isValido = Articulo.Validar();
                if (isValido)
                {
                    row["COLDESARTICU_"] = Articulo.DESCRI_;
                    row["UBICAR_"] = Articulo.UBICAC_;
                    row["NROSER_"] = Serial.NUMINT_;
                    // CONSER_ is stored as 1 or 0 rather than as a boolean.
                    row["CONSER_"] = FuncionesComunes.NNInt16(Articulo.CONSER_ == true ? 1 : 0);
                    row["CONTRA_NROSER_"] = Serial.SERIAL_;
                    // A row tied to a specific serial is forced to a quantity of 1.
                    if (Serial.NUMINT_ != 0)
                    {
                        row["COLCANTID_"] = 1;
                    }

                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sums COLCANTID_ over rows with a non-empty CODIGO_. For example, rows (A, 2), (B, 3) and
        /// ("", 5) total 5.
        /// </summary>
        public decimal CanTot
        {
            get
            {
                decimal cantidad;
                cantidad = 0;

                foreach (DataRow row in DtDetalles().Rows)
                {
                    if (FuncionesComunes.NNString(row["CODIGO_"]) != "")
                    {
                        cantidad += FuncionesComunes.NNDecimal(row["COLCANTID_"]);
                    }
                }
                return cantidad;
            }
        }

        /// <summary>
        /// Returns "" when every detail location belongs to the header's DEPOSI_. Otherwise it
        /// returns a message for the first row whose location is in another deposit, or the
        /// exception text if something throws. ValidarGrabacion treats any non-empty result as a
        /// failure.
        /// </summary>
        public string EstadoDepositosUbicaciones()
        {
            string retval = "";
            try
            {
                UBICACIONES_ART ubicacion = new UBICACIONES_ART(EN);

                foreach (DataRow row in DtDetalles().Rows)
                {
                    ubicacion.NUMERO_ = FuncionesComunes.NNInt32(row["UBICAR_"]);
                    ubicacion.Validar();
                    if (ubicacion.DEPOSI_ != MovArticulos.DEPOSI_)
                    {
                        retval = "Error, posición " + FuncionesComunes.NNString(row["ARTICU_"]) + " es del depósito " + ubicacion.DEPOSI_.ToString() +
                            " y el remito pertenece al depósito " + MovArticulos.DEPOSI_.ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                retval = ex.Message;
                Comunes.MyLogger.logger.Error("Error: " + ex.Message);
            }

            return retval;
        }

        /// <summary>
        /// Adds a detail row for productId after SetArticulo has filled it. The row gets the given
        /// serial text and either the weight or the quantity, and when esPosicionamientoStock is
        /// set, the location posicion instead of the article's own. It returns whether the row was
        /// added, and logs rather than throws on error.
        /// </summary>
        public bool AddArtFromAPI(string serial, int? quantity, decimal? weight, string productId, int posicion = 0, bool esPosicionamientoStock = false)
        {
            bool retval;
            try
            {
                DataRow row = DtDetalles().NewRow();
                row["ARTICU_"] = productId;
                bool validarArticulo = false;
                validarArticulo = SetArticulo(row);
                if (validarArticulo)
                {
                    row["CONTRA_NROSER_"] = serial;
                    // The weight is used when the article's unit equals MuestraColumnaEnUnidad.
                    // Otherwise the unit count is used.
                    if (Articulo.UNIDAD_ == MuestraColumnaEnUnidad)
                    {
                        row["COLCANTID_"] = weight;
                    }
                    else
                    {
                        row["COLCANTID_"] = quantity;
                    }

                    if (esPosicionamientoStock) row["UBICAR_"] = posicion;

                    DtDetalles().Rows.Add(row);
                    retval = true;
                }
                else
                {
                    Comunes.MyLogger.logger.Error("No se encontró el id de meli seteado en el artículo seleccionado. Este comprobante será incompleto.");
                    retval = false;
                }
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error("Error: " + ex.Message);
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// The row must come from NewRow on this same detail table, since Rows.Add rejects a row
        /// from another table. That error and any other are swallowed, and the method returns
        /// false.
        /// </summary>
        public bool AddArt(DataRow row)
        {
            bool retval = false;
            try
            {
                if (SetArticulo(row))
                {
                    DtDetalles().Rows.Add(row);
                    retval = true;
                }
            }
            catch (Exception)
            {
            }

            return retval;
        }

        /// <summary>
        /// Adds a row without validating the article. The code goes to CODIGO_ and numero to
        /// NUMINT_. AjustarStkPosicion builds its rows this way, and ValidarGrabacion checks the
        /// articles later.
        /// </summary>
        public void AddArt(string articu, string descri, decimal cantid, int numero, int ctrcom, int nroser, int conser, string serial, int ubicar)
        {
            // añadimos el artículo
            DataRow row = DtDetalles().NewRow();
            row["CODIGO_"] = articu;
            row["COLDESARTICU_"] = descri;
            row["COLCANTID_"] = cantid;
            row["NUMINT_"] = numero;
            row["CTRCOM_"] = ctrcom;
            row["NROSER_"] = nroser;
            row["CONSER_"] = conser;
            row["CONTRA_NROSER_"] = serial;
            row["UBICAR_"] = ubicar;
            DtDetalles().Rows.Add(row);
        }

        /// <summary>
        /// Returns false with strErr set at the first problem found: no document setup, no detail
        /// rows, an unknown article, a zero quantity, a serial that is invalid or would leave stock
        /// outside 0 to 1, a duplicated article, or a location in another deposit. It also writes
        /// the article's default location into rows that have none.
        /// </summary>
        private bool ValidarGrabacion(ref string strErr)
        {
            strErr = "";

            try
            {
                if (!Com.Validar())
                {
                    strErr = "No se pudo cargar la configuración del comprobante.";
                    Comunes.MyLogger.logger.Error(strErr);
                    return false;
                }

                // An empty table fails here, so Grabar never writes a header without details.
                if (this.DtDetalles() == null || DtDetalles().Rows.Count == 0)
                {
                    strErr = "El comprobante no posee detalles.";
                    Comunes.MyLogger.logger.Error(strErr);
                    return false;
                }

                foreach (DataRow row in DtDetalles().Rows)
                {
                    Articulo.CODIGO_ = (DtDetalles().Columns.Contains("ARTICU_") ? FuncionesComunes.NNString(row["ARTICU_"]) : FuncionesComunes.NNString(row["CODIGO_"]));
                    if (!Articulo.Validar())
                    {
                        strErr = "El artículo no es válido: " + this.Articulo.CODIGO_;
                        Comunes.MyLogger.logger.Error(strErr);
                        return false;
                    }

                    // A zero quantity is rejected only when the row also has a description. For
                    // example, a row with code A, description "Tornillo" and quantity 0 fails,
                    // while the same row with an empty description passes.
                    if (Articulo.CODIGO_ != "" && FuncionesComunes.NNString(row["COLDESARTICU_"]) != "" && FuncionesComunes.NNDecimal(row["COLCANTID_"]) == 0)
                    {
                        strErr = "La cantidad no puede ser 0 (cero) para el artículo " + this.Articulo.CODIGO_;
                        Comunes.MyLogger.logger.Error(strErr);
                        return false;
                    }

                    // A row without a location takes the article's UBICAC_. This changes the
                    // caller's table before anything is saved.
                    if (FuncionesComunes.NNInt32(row["UBICAR_"]) == 0)
                    {
                        row["UBICAR_"] = Articulo.UBICAC_;
                    }

                    Serial.NUMINT_ = FuncionesComunes.NNInt32(row["NROSER_"]);
                    // Serial stock is checked only when the remito uses serials, the article
                    // requires them and the row names one. Deposi is loaded only to give a
                    // readable deposit name in the messages.
                    if (ConNrosSerie && Articulo.CONSER_ && Serial.NUMINT_ != 0)
                    {
                        if (!Serial.Validar())
                        {
                            strErr = "El serial del artículo " + this.Articulo.CODIGO_ + " no es válido.";
                            Comunes.MyLogger.logger.Error(strErr);
                            return false;
                        }

                        this.Deposi.NUMERO_ = this.MovArticulos.DEPOSI_;
                        Deposi.Validar();

                        // The serial must have a stock row in the header's deposit. Its FISICO
                        // column is the current physical stock used in both checks below.
                        this.Serial.dt = this.StockHelper.ConsultarStockSerialArticulo(this.Articulo.CODIGO_, this.Serial.SERIAL_, this.Serial.PROVEE_, (int)this.MovArticulos.DEPOSI_);
                        if (this.Serial.dt == null || this.Serial.dt.Rows.Count == 0)
                        {
                            strErr = "El serial del artículo no se encuentra en el depósito " + this.Deposi.NOMBRE_ + ".";
                            Comunes.MyLogger.logger.Error(strErr);
                            return false;
                        }

                        // The quantity is read from the current row. For example, with FISICO 0
                        // and a quantity of 1, the result is 1, which passes the 0..1 check.
                        decimal? cantidad = FuncionesComunes.NNDecimal(this.Serial.dt.Rows[0]["FISICO"]) + FuncionesComunes.NNDecimal(row["COLCANTID_"]);
                        if (this.Com.SIGSTK_ == "+" && !FuncionesComunes.ValEntre(FuncionesComunes.NNDouble(cantidad), 0, 1))
                        {
                            strErr = "El serial del artículo " + this.Articulo.CODIGO_ + " generará el valor " + cantidad.ToString() +
                                " para el artículo en el depósito " + this.Deposi.NOMBRE_ + ".";
                            Comunes.MyLogger.logger.Error(strErr);
                            return false;
                        }

                        // For outgoing documents, FISICO minus the row quantity must stay between
                        // 0 and 1. For example, FISICO 1 with quantity 1 gives 0 and passes, while
                        // FISICO 0 with quantity 1 gives -1 and fails.
                        cantidad = FuncionesComunes.NNDecimal(this.Serial.dt.Rows[0]["FISICO"]) - FuncionesComunes.NNDecimal(row["COLCANTID_"]);
                        if (this.Com.SIGSTK_ == "-" && !FuncionesComunes.ValEntre(FuncionesComunes.NNDouble(cantidad), 0, 1))
                        {
                            strErr = "El serial del artículo " + this.Articulo.CODIGO_ + " generará el valor " + cantidad.ToString() +
                                " para el artículo en el depósito " + this.Deposi.NOMBRE_ + ".";
                            Comunes.MyLogger.logger.Error(strErr);
                            return false;
                        }
                    }
                }

                // The duplicate search uses the same ARTICU_ or CODIGO_ column choice as above. A
                // non-empty result names the repeated code.
                if (NoDuplicarArticulos)
                {
                    string colDuplicados = HayDuplicados(DtDetalles(), DtDetalles().Columns.Contains("ARTICU_") ? "ARTICU_" : "CODIGO_");
                    DtDetalles(0, DtDetalles());
                    if (!string.IsNullOrEmpty(colDuplicados))
                    {
                        strErr = "El artículo " + colDuplicados.Trim() + " está duplicado.";
                        Comunes.MyLogger.logger.Error(strErr);
                        return false;
                    }
                }

                // Runs only when locations are handled per line, so a row's location must belong
                // to the header's deposit.
                if (VerUbicacionXLinea)
                {
                    string msg = this.EstadoDepositosUbicaciones();
                    if (msg != "")
                    {
                        strErr = msg;
                        Comunes.MyLogger.logger.Error(strErr);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                Comunes.MyLogger.logger.Error("Error al realizar la validación de datos del comprobante: " + strErr);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves cantid units of codArt from dispatch lots in depOrigen with quantity above 0 to
        /// new lots in depDestino. Each source lot used is reduced and a destination lot with the
        /// same NRODES_ is created for the moved amount, until nothing is pending. It returns false
        /// with strErr set on the first failed write.
        /// </summary>
        private bool MoverDespacho(string codArt, int cantid, int depOrigen, int depDestino, ref string strErr)
        {
            DataTable dtDespachos = new DataTable();
            try
            {
                string sWhere = "where CODART_ = :ARTICU_ and DEPOSI_ = :DEPOSI_ and CANTID_ > 0";
                // Parameters are cleared first so values left by earlier queries are not bound to
                // this one.
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter("ARTICU_", codArt, null);
                EN.DB.AddParameter("DEPOSI_", depOrigen, null);
                NROSDESPACHOS despacho = new NROSDESPACHOS(EN);
                string sMsg = "";
                despacho.Consultar(dtDespachos, sWhere, false, ref sMsg, false, "NUMINT_");

                // Cantidad que falta mover
                int pendiente = cantid;
                if (dtDespachos.Rows.Count > 0)
                {
                    foreach (DataRow row in dtDespachos.Rows)
                    {
                        despacho = new NROSDESPACHOS(EN) { NUMINT_ = FuncionesComunes.NNInt32(row["NUMINT_"]) };
                        if (despacho.Validar())
                        {
                            int cantMovida;
                            // Takes lots in the order they were returned. For example, with 7
                            // pending and lots of 5 and 4, the first lot goes to 0 and moves 5,
                            // leaving 2. The second lot goes to 2 and moves 2, and the loop then
                            // stops.
                            if (despacho.CANTID_ >= pendiente)
                            {
                                despacho.CANTID_ = despacho.CANTID_ - pendiente;
                                cantMovida = pendiente;
                                pendiente = 0;
                            }
                            else
                            {
                                pendiente = pendiente - despacho.CANTID_;
                                cantMovida = despacho.CANTID_;
                                despacho.CANTID_ = 0;
                            }

                            // The source lot is saved with its reduced quantity before the
                            // destination lot is built. The initializer that follows reads NRODES_
                            // from this same source object, because the variable is reassigned
                            // only after the initializer finishes.
                            if (!despacho.Modificar("", ref strErr))
                            {
                                strErr = "Error al querer modificar el despacho de origen: " + strErr;
                                return false;
                            }

                            // Alta del despacho en el depósito destino
                            despacho = new NROSDESPACHOS(EN) { CODART_ = codArt, NRODES_ = despacho.NRODES_, DEPOSI_ = FuncionesComunes.NNInt16(depDestino), CANTID_ = cantMovida };
                            // The new destination lot gets the article and the source's dispatch number, a
                            // warehouse and a quantity. The other fields are not copied from the source.
                            if (!despacho.Agregar(false, ref strErr))
                            {
                                strErr = "Error al querer agregar el despacho en el depósito destino.";
                                return false;
                            }
                        }

                        // A lot that fails Validar moves nothing, so only this test ends the loop
                        // early.
                        if (pendiente == 0)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception is reported with a fixed message, and the original text is not
                // kept in strErr.
                strErr = "Error al querer mover el despacho.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks each DtPed line as ready (ESTADO_ 2) when its PREPAR_ matches the stored prepar_
        /// and its location is not a robot position. Only when every line is both matched and at
        /// state 2 does the MOVNOCONTABLES record id get the new state and a log entry.
        /// </summary>
        public void GrabarEstadoControlado(int id, short estado)
        {
            DETMOVNOCONART detMov = new DETMOVNOCONART(EN);
            UBICACIONES_ART ubicacion = new UBICACIONES_ART(EN);
            bool todosPreparados = true;
            foreach (DataRow row in this.StockHelper.DtPed.Rows)
            {
                detMov.SetProperty(row);
                detMov.Validar();
                // The stored value is read again for every line so the comparison uses what the
                // database holds now, not only the row in DtPed.
                decimal preparado = EN.GetDecimal("Select prepar_ from detmovnc where numint_=" + detMov.NUMINT_);
                bool picado = detMov.PREPAR_ == preparado;
                if (detMov.ESTADO_ != 2 && picado)
                {
                    ubicacion.NUMERO_ = detMov.UBICAR_;
                    ubicacion.Validar();
                    if (ubicacion.ROBOT_ == false)
                    {
                        detMov.ESTADO_ = (short)2;
                        detMov.Modificar();
                    }
                }
                todosPreparados = todosPreparados && (picado && detMov.ESTADO_ == 2);
            }

            if (todosPreparados)
            {
                MOVNOCONTABLES mNoCon = new MOVNOCONTABLES(EN);
                mNoCon.NUMINT_ = id;
                if (mNoCon.Validar())
                {
                    mNoCon.ESTADO_ = (short)estado;
                    mNoCon.Modificar();
                }

                EN.GrabarLog("Acción de cambio de estado", @"Comprobante Nro. " + mNoCon.COMPRO_ + '|' + mNoCon.NROCOM_, id, "");
            }
        }

        /// <summary>
        /// Changes the state of record idPedido and logs the old and new state names. With
        /// BorraPreparacion set, it also deletes the VDETMOV rows and zeroes PREPAR_ on its
        /// DETMOVNC lines. Errors are logged and rethrown.
        /// </summary>
        public void CambiaEstado(int idPedido, short NuevoEstado, bool BorraPreparacion = false)
        {
            try
            {
                MOVNOCONTABLES mNoCon = new MOVNOCONTABLES(EN);
                mNoCon.NUMINT_ = idPedido;
                if (!mNoCon.Validar())
                {
                    throw new Exception("No se encontró el pedido en el sistema.");
                }

                ESTADOSNOCON estados = new ESTADOSNOCON(EN);
                estados.NUMERO_ = mNoCon.ESTADO_;
                if (!estados.Validar())
                {
                    throw new Exception("No se encontró estado viejo.");
                }

                // The old state name is kept before ESTADO_ is changed, because the same estados
                // object is later reloaded with the new state.
                string eViejo = estados.NOMBRE_;

                mNoCon.ESTADO_ = NuevoEstado;
                if (!mNoCon.Modificar())
                {
                    throw new Exception("Error al querer modificar datos del pedido.");
                }

                if (BorraPreparacion)
                {
                    // Both statements use the NUMINT_ parameter added here, and their results are
                    // not checked.
                    EN.DB.AddParameter("NUMINT_", idPedido, null);
                    EN.DB.Execute($@"DELETE FROM VDETMOV 
                        WHERE NUMINT_ = :NUMINT_");

                    EN.DB.Execute($@"UPDATE DETMOVNC SET PREPAR_ = 0 WHERE NUMINT_ = :NUMINT_");
                }

                // The new state name is looked up after the record has already been modified, so
                // an unknown new state throws with the change already made.
                estados.NUMERO_ = NuevoEstado;
                if (!estados.Validar())
                {
                    throw new Exception("No se encontró el nuevo estado.");
                }

                EN.GrabarLog("Acción de cambio de estado", @"Comprobante Nro. "
                        + mNoCon.COMPRO_ + '|' + mNoCon.NROCOM_ + @" cambio de estado de "
                        + eViejo + "al nuevo estado: " + estados.NOMBRE_ + '|' + (BorraPreparacion ? @"Se borraron los pickeos" : ""),
                        idPedido, "");
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error("Error al querer cambiar el estado del pedido " + idPedido.ToString() + " al nuevo estado " + NuevoEstado.ToString() + ": " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sets the new state on record idPedido, copies its VDETMOV rows back into DETMOVNC,
        /// zeroes PREPAR_ on those lines and logs the change.
        /// </summary>
        public void RecuperaHistorico(int idPedido, short NuevoEstado)
        {
            MOVNOCONTABLES mNoCon = new MOVNOCONTABLES(EN);
            mNoCon.NUMINT_ = idPedido;
            if (!mNoCon.Validar())
            {
                throw new Exception("No se encontró el pedido en el sistema.");
            }

            ESTADOSNOCON estados = new ESTADOSNOCON(EN);
            estados.NUMERO_ = mNoCon.ESTADO_;
            if (!estados.Validar())
            {
                throw new Exception("No se encontró estado viejo.");
            }

            string eViejo = estados.NOMBRE_;

            mNoCon.ESTADO_ = NuevoEstado;
            if (!mNoCon.Modificar())
            {
                throw new Exception("Error al querer modificar datos del pedido.");
            }


            EN.DB.AddParameter("NUMINT_", idPedido, null);
            if (!EN.DB.Execute($@"INSERT INTO DETMOVNC (NUMINT_, CODART_, DESCRI_, CANTID_, UNIDAD_, PREUNI_, 
                PREBON_, IMPINT_, PORDES_, IMPDES_, PORIVA_, IMPIVA_, BRUTO_, IMPORT_, DESTXT_, OBSERV_, PREPAR_, 
                CTRCOM_, UBICAR_, ESTADO_, TRANID_, CODIGO_, PENDEN_, CODALI_, TIVANR_, IMPNET_, STKFIS_, CODRET_, 
                IMPRET_, DEPOSI_, IVARP_, IVARG_, NUMINTSAL_, YAPREP_, AJUSTE_, CTRPRO_, MOVHORA_, SERTIP_)
            SELECT NUMINT_, CODART_, DESCRI_, CANTID_, UNIDAD_, PREUNI_, 
                PREBON_, IMPINT_, PORDES_, IMPDES_, PORIVA_, IMPIVA_, BRUTO_, IMPORT_, DESTXT_, OBSERV_, PREPAR_, 
                CTRCOM_, UBICAR_, ESTADO_, TRANID_, CODIGO_, PENDEN_, CODALI_, TIVANR_, IMPNET_, STKFIS_, CODRET_, 
                IMPRET_, DEPOSI_, IVARP_, IVARG_, NUMINTSAL_, YAPREP_, AJUSTE_, CTRPRO_, MOVHORA_, SERTIP_ FROM VDETMOV 
                WHERE NUMINT_ = :NUMINT_"))
            {
                // At this point estados still holds the old state number, so a failed copy puts
                // the record back in its previous state before throwing.
                mNoCon.ESTADO_ = (short)estados.NUMERO_;
                mNoCon.Modificar();
                throw new Exception("Error al querer recuperar el detalle del pedido.");
            }

            EN.DB.Execute($@"UPDATE DETMOVNC SET PREPAR_ = 0 WHERE NUMINT_ = :NUMINT_");

            estados.NUMERO_ = NuevoEstado;
            if (!estados.Validar())
            {
                throw new Exception("No se encontró el nuevo estado.");
            }

            EN.GrabarLog("Acción de cambio de estado", @"Comprobante Nro. "
                    + mNoCon.COMPRO_ + '|' + mNoCon.NROCOM_ + @" cambio de estado de "
                    + eViejo + "al nuevo estado: " + estados.NOMBRE_ + '|',
                    idPedido, "");
        }

        /// <summary>
        /// Sets the new state on record idPedido, deletes its VDETMOV rows, zeroes PREPAR_ on its
        /// DETMOVNC lines and logs the change. The delete and update results are not checked.
        /// </summary>
        public void PasaAHistorico(int idPedido, short NuevoEstado)
        {
            MOVNOCONTABLES mNoCon = new MOVNOCONTABLES(EN);
            mNoCon.NUMINT_ = idPedido;
            if (!mNoCon.Validar())
            {
                throw new Exception("No se encontró el pedido en el sistema.");
            }

            ESTADOSNOCON estados = new ESTADOSNOCON(EN);
            estados.NUMERO_ = mNoCon.ESTADO_;
            if (!estados.Validar())
            {
                throw new Exception("No se encontró estado viejo.");
            }

            string eViejo = estados.NOMBRE_;

            mNoCon.ESTADO_ = NuevoEstado;
            if (!mNoCon.Modificar())
            {
                throw new Exception("Error al querer modificar datos del pedido.");
            }


            EN.DB.AddParameter("NUMINT_", idPedido, null);
            EN.DB.Execute($@"Delete from VDETMOV 
                WHERE NUMINT_ = :NUMINT_");

            EN.DB.Execute($@"UPDATE DETMOVNC SET PREPAR_ = 0 WHERE NUMINT_ = :NUMINT_");


            estados.NUMERO_ = NuevoEstado;
            if (!estados.Validar())
            {
                throw new Exception("No se encontró el nuevo estado.");
            }

            EN.GrabarLog("Acción de cambio de estado", @"Comprobante Nro. "
                    + mNoCon.COMPRO_ + '|' + mNoCon.NROCOM_ + @" cambio de estado de "
                    + eViejo + "al nuevo estado: " + estados.NOMBRE_ + '|',
                    idPedido, "");
        }

        /// <summary>
        /// Loads record idPedido and stores NuevaHora in FECHA_ and its time of day in HORA_. For
        /// example, 10:30 on a given day gives that date-time and 10:30:00.
        /// </summary>
        public void ModificarHora(int idPedido, DateTime NuevaHora)
        {
            MOVNOCONTABLES mNoCon = new MOVNOCONTABLES(EN);
            mNoCon.NUMINT_ = idPedido;
            if (!mNoCon.Validar())
            {
                throw new Exception("No se encontró el pedido en el sistema.");
            }

            mNoCon.FECHA_ = NuevaHora;
            mNoCon.HORA_ = NuevaHora.TimeOfDay;

            if (!mNoCon.Modificar())
            {
                throw new Exception("Error al querer modificar datos del pedido.");
            }
        }

        /// <summary>
        /// Copies each DtPed row's COLPREPAR_ into PREPAR_ and saves the line, then links lots for
        /// that prepared amount. It returns false at the first failure, and lines already saved
        /// stay saved since no transaction is opened here.
        /// </summary>
        public bool GuardaManual()
        {
            try
            {
                DETMOVNOCONART det = new DETMOVNOCONART(EN);
                foreach (DataRow row in this.StockHelper.DtPed.Rows)
                {
                    det.SetProperty(row);
                    det.PREPAR_ = FuncionesComunes.NNDecimal(row["COLPREPAR_"]);
                    if (!det.Modificar())//No se pudo modificar.
                    {
                        throw new Exception("Error al querer grabar los datos del artículo " + det.DESCRI_ + ".");
                    }

                    this.StockHelper.AsociarLotesFIFO(det.NUMINT_, det.PREPAR_);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Se arma la lista de articulos y cantidad que se deben ajustar previo a la preparación de la reserva.
        /// No se mueve el sotck sino que simplemente se identifica los articulos y cantidades que se utilizarán para preparar.
        /// </summary>
        public string GetListaDeAjustePrevioAPreparar(int idPedido, int UbicacionRobot)
        {
            try
            {
                // Only simulates the placement: no line is saved. It returns one message per
                // article that has no placement rule, followed by "Ok", or the exception text on
                // error.
                string retval = "";
                DataTable dtReglasArticulos = this.StockHelper.GetReglasXPedido(idPedido);
                DETMOVNOCONART Det = new DETMOVNOCONART(EN);


                // Lines are grouped by CODART_. COLPREPAR_ in the rule rows acts as a running
                // total, so a later line of the same article sees less room in a position already
                // used.
                IEnumerable<IGrouping<string, DataRow>> reservaAgrupado = this.StockHelper.DtPed.AsEnumerable().GroupBy(row => row.Field<string>("CODART_"));
                //Me recorre cada artículo y su cantidad.
                foreach (var reservaEnAgrupado in reservaAgrupado)
                {
                    var consultaArticulo = reservaEnAgrupado.ToList();

                    foreach (DataRow row in consultaArticulo)
                    {
                        Det.SetProperty(row);
                        Det.PREPAR_ = 0;
                        Det.ESTADO_ = 0;
                        //Obtengo la configuración del artículo-UBICAR.
                        if (!dtReglasArticulos.AsEnumerable().Any(r => FuncionesComunes.NNString(r["CODIGO_"]) == Det.CODART_))
                        {
                            retval += "El artículo " + Det.CODART_ + ": " + Det.DESCRI_ + ", no posee una configuración de posicionamiento en base los articulo y depósitos.\r\n";
                        }
                        else
                        {
                            // First choice: among the article's rules, the one with the lowest
                            // CANMIN_ whose CANMIN_ to CANMAX_ range contains the quantity. It is
                            // used only if its room, CANCON_ minus COLPREPAR_, holds the whole
                            // quantity.
                            var consultaPermitidas = dtReglasArticulos.AsEnumerable()              // Crear una secuencia enumerable de filas
                                              .OrderBy(r => FuncionesComunes.NNInt32(r["CANMIN_"]))  // Ordenar por la columna CANMIN_
                                              .FirstOrDefault(r => FuncionesComunes.NNString(r["CODIGO_"]) == Det.CODART_ &&     // Filtrar por el valor requerido
                                                            FuncionesComunes.NNDecimal(r["CANMIN_"]) <= Det.CANTID_ &&
                                                            FuncionesComunes.NNDecimal(r["CANMAX_"]) >= Det.CANTID_);//La cantidad que quiero para el articulo está entre CANMIN_ y CANMAX_             
                            if (consultaPermitidas != null && ((FuncionesComunes.NNDecimal(consultaPermitidas["CANCON_"]) - FuncionesComunes.NNDecimal(consultaPermitidas["COLPREPAR_"]) >= Det.CANTID_)))//Tiene que entrar todo junto en la posición.
                            {
                                Det.PREPAR_ = Det.CANTID_;//Cantidad que se requiere
                                consultaPermitidas["COLPREPAR_"] = FuncionesComunes.NNDecimal(consultaPermitidas["COLPREPAR_"]) + Det.PREPAR_;
                            }
                            else
                            {
                                //No éntro en ninguna posición con esa regla de cantidad mínima.
                                //Me quedé por stock insuficiente en la posición principal.
                                //Tomo la posice, ahora no tomo la cantidad mínima sino todo lo que haya.
                                var dDataRows = dtReglasArticulos.AsEnumerable()
                                          .Where(r => FuncionesComunes.NNString(r["CODIGO_"]) == Det.CODART_ &&
                                          FuncionesComunes.NNDecimal(r["CANCON_"]) - FuncionesComunes.NNDecimal(r["COLPREPAR_"]) > 0)
                                                   .OrderByDescending(r => FuncionesComunes.NNInt16(r["PRIORID_"])) // Ordenar por PRIORID_
                                                   .ThenByDescending(r => FuncionesComunes.NNDecimal(r["CANCON_"]) - FuncionesComunes.NNDecimal(r["COLPREPAR_"]));   // Luego ordenar por CANCON_

                                // Convertir a una lista si es necesario
                                List<DataRow> listaOrdenada = dDataRows.ToList();

                                if (listaOrdenada!=null && listaOrdenada.Count!=0)//Tiene que entrar todo junto en la posición.
                                {
                                    DataRow r = listaOrdenada[0];
                                    decimal totalDisponible1 = FuncionesComunes.NNDecimal(r["CANCON_"]) - FuncionesComunes.NNDecimal(r["COLPREPAR_"]);
                                    decimal diferencia1 = Det.CANTID_ - Det.PREPAR_;
                                    // Fallback over positions with room, by PRIORID_ and then by
                                    // room, both descending. For example, needing 10 with rooms 6
                                    // and 8: the first gives 6, then 4 more come from the second,
                                    // so PREPAR_ reaches 10.
                                    if (diferencia1 > totalDisponible1)
                                    {
                                        Det.PREPAR_ = totalDisponible1;
                                        r["COLPREPAR_"] = FuncionesComunes.NNDecimal(r["COLPREPAR_"]) + Det.PREPAR_;

                                        if (listaOrdenada.Count() > 1)
                                        {
                                            r = listaOrdenada[1];
                                            totalDisponible1 = FuncionesComunes.NNDecimal(r["CANCON_"]) - FuncionesComunes.NNDecimal(r["COLPREPAR_"]);
                                            diferencia1 = Det.CANTID_ - Det.PREPAR_;
                                            if (diferencia1 <= totalDisponible1)
                                            {
                                                Det.PREPAR_ += diferencia1;
                                                r["COLPREPAR_"] = FuncionesComunes.NNDecimal(r["COLPREPAR_"]) + diferencia1;
                                            }
                                            else
                                            {
                                                Det.PREPAR_ = totalDisponible1;
                                                r["COLPREPAR_"] = FuncionesComunes.NNDecimal(r["COLPREPAR_"]) + Det.PREPAR_;
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return retval + "Ok";
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error("No se pudie actualizar las posiciones ", ex);
                EN.RollbackTransaccion();
                return ex.Message;
            }
        }

        /// <summary>
        /// Inside one transaction this rebuilds the picking of record idPedido: it deletes its
        /// VDETMOV rows, sets its state and deposit, then gives each DtPed line a location and
        /// prepared amount from the rules, alternative positions or defaults. It returns the
        /// collected notices followed by "Ok", or the error message after a rollback.
        /// </summary>
        public string ActualizarPosicionesAPreparar(int idPedido, short NuevoEstado, short nDep, bool ConPicAlternativo = false)
        {
            try
            {
                string retval = "";
                EN.InicioTransaccion();
                EN.DB.AddParameter("NUMINT_", idPedido, null);
                string sMsg = "";
                DataTable dtRehacer = null;
                try
                {
                    // Reading first confirms that prepared rows exist and that the user may access
                    // them. No rows throws, and a permission error is reported with a fixed
                    // message.
                    dtRehacer = EN.Query(@"SELECT UBICAR_, ARTICU_, MOVART_, CANTID_ FROM VDETMOV WHERE NUMINT_ = :NUMINT_ ");
                }
                catch (Exception x)
                {
                    EN.RollbackTransaccion();
                    string contains = x.Message.ToLower();
                    // Permission errors are recognised only by matching words in the lowercased
                    // message text, in Spanish or English.
                    if (contains.Contains("sin permisos") || contains.Contains("permission") || contains.Contains("permiso") || contains.Contains("denied"))
                    {
                        throw new Exception("Sin permisos suficientes para ejecutar la acción.");
                    }

                    throw;
                }

                if (dtRehacer == null || dtRehacer.Rows.Count == 0)
                {
                    EN.RollbackTransaccion();
                    throw new Exception("No se encontraron los detalles del pedido / reserva.");
                }

                if (!EN.DB.Execute("DELETE FROM VDETMOV WHERE NUMINT_ = :NUMINT_ ", false, ref sMsg))
                {
                    EN.RollbackTransaccion();
                    if (sMsg.ToLower().Contains("sin permisos") || sMsg.ToLower().Contains("permission") || sMsg.ToLower().Contains("permiso") || sMsg.ToLower().Contains("denied"))
                    {
                        throw new Exception("Sin permisos suficientes para ejecutar la acción.");
                    }

                    throw new Exception("Error al querer eliminar el detalle del pedido: " + sMsg);
                }

                DataTable dtReglasArticulos = this.StockHelper.GetReglasXPedido(idPedido);

                MOVNOCONTABLES mNoCon = new MOVNOCONTABLES(EN);
                mNoCon.NUMINT_ = idPedido;
                if (!mNoCon.Validar())
                {
                    throw new Exception("No se encontró el pedido en el sistema.");
                }
                mNoCon.ESTADO_ = NuevoEstado;

                mNoCon.DEPOSI_ = nDep;
                if (!mNoCon.Modificar())
                {
                    throw new Exception("Error al querer modificar datos del pedido.");
                }

                DETMOVNOCONART Det = new DETMOVNOCONART(EN);
                UBICACIONES_ART ubicacion = new UBICACIONES_ART(EN);

                IEnumerable<IGrouping<string, DataRow>> reservaAgrupado = this.StockHelper.DtPed.AsEnumerable().GroupBy(row => row.Field<string>("CODART_"));

                // i counts lines left with an alert: no rule, no stock, or prepared below the
                // ordered quantity. k counts lines sent to the default position because
                // COLNIGENOV_ was unchecked.
                int i = 0;
                int k = 0;

                // The COLNIGENOV_ test applies only when DtPed has that column. Otherwise every
                // line goes through the rules.
                bool tieneCheckOV = this.StockHelper.DtPed.Columns.Contains("COLNIGENOV_");//Para posicionar por orden de venta anterior que no fue preparada.
                //Me recorre cada artículo y su cantidad.
                foreach (var reservaEnAgrupado in reservaAgrupado)
                {
                    /*Agrupo por cód. de artículos*/
                    var consultaArticulo = reservaEnAgrupado.ToList();

                    foreach (DataRow row in consultaArticulo)
                    {
                        // Each line starts from zero prepared and no secondary position or
                        // adjustment, so values from an earlier run are not kept.
                        Det.SetProperty(row);
                        Det.PREPAR_ = 0;
                        Det.ESTADO_ = 0;
                        Det.TRANID_ = 0;
                        Det.AJUSTE_ = 0;

                        //Es una partida de apertura.
                        if (tieneCheckOV && !FuncionesComunes.NNBoolean(row["COLNIGENOV_"]))
                        {
                            k++;
                            Det.UBICAR_ = StockHelper.ObtenerPosicionXDefecto(Det.CODART_, true, nDep);
                            if (!Det.Modificar())//No se pudo modificar.
                            {
                                throw new Exception("Error al querer grabar los datos del artículo " + Det.DESCRI_ + ".");
                            }
                        }
                        else
                        {
                            //Obtengo la configuración del artículo-UBICAR.
                            if (!dtReglasArticulos.AsEnumerable().Any(r => FuncionesComunes.NNString(r["CODIGO_"]) == Det.CODART_ &&
                                    FuncionesComunes.NNInt16(r["DEPOSI_"]) == nDep) && !(FuncionesComunes.NNBoolean(row["COLPICDEF_"]) | ConPicAlternativo))
                            {
                                // Without a rule for this deposit and without default or
                                // alternative picking, the line goes to the article's default
                                // position with nothing prepared.
                                retval += "El artículo " + Det.CODART_ + ": " + Det.DESCRI_ + ", " + "\r\n";

                                i++;
                                //No hay reglas para este artículo - ubicación. Lo dejo en default.
                                int ubicacionDefault = StockHelper.ObtenerPosicionXDefecto(Det.CODART_, true, nDep);
                                Det.UBICAR_ = ubicacionDefault;
                                if (!Det.Modificar())//No se pudo modificar.
                                {
                                    throw new Exception("Error al querer grabar los datos del artículo " + Det.DESCRI_ + ".");
                                }
                                continue;//Pasa al próximo artículo.
                            }

                            // Unlike the dry run, this first choice also requires the deposit to
                            // match and enough room, and breaks ties on CANMIN_ by PRIORID_.
                            var consultaPermitidas = dtReglasArticulos.AsEnumerable()              // Crear una secuencia enumerable de filas
                                               .OrderBy(r => FuncionesComunes.NNInt32(r["CANMIN_"]))  // Ordenar por la columna CANMIN_
                                               .ThenBy(r => FuncionesComunes.NNInt32(r["PRIORID_"]))     // Ordenar por la columna PRIORID_
                                               .FirstOrDefault(r => FuncionesComunes.NNString(r["CODIGO_"]) == Det.CODART_ &&
                                                             FuncionesComunes.NNInt16(r["DEPOSI_"]) == nDep &&
                                                             FuncionesComunes.NNDecimal(r["CANCON_"]) - FuncionesComunes.NNDecimal(r["COLPREPAR_"]) >= Det.CANTID_ &&
                                                             FuncionesComunes.NNDecimal(r["CANMIN_"]) <= Det.CANTID_ &&
                                                             FuncionesComunes.NNDecimal(r["CANMAX_"]) >= Det.CANTID_);//La cantidad que quiero para el articulo está entre CANMIN_ y CANMAX_

                            if (consultaPermitidas != null && ((FuncionesComunes.NNDecimal(consultaPermitidas["CANCON_"]) - FuncionesComunes.NNDecimal(consultaPermitidas["COLPREPAR_"]) >= Det.CANTID_)))//Tiene que entrar todo junto en la posición.
                            {
                                Det.UBICAR_ = FuncionesComunes.NNInt32(consultaPermitidas["NUMERO_"]);
                                Det.PREPAR_ = Det.CANTID_;//Cantidad que se requiere
                                consultaPermitidas["COLPREPAR_"] = FuncionesComunes.NNDecimal(consultaPermitidas["COLPREPAR_"]) + Det.PREPAR_;
                            }
                            else if ((FuncionesComunes.NNBoolean(row["COLPICDEF_"]) | ConPicAlternativo))
                            {
                                // With default or alternative picking enabled, Item1 is a position
                                // and Item2 its stock. The prepared amount is the smaller of that
                                // stock and the quantity. For example, stock 3 against 5 ordered
                                // prepares 3. A zero position leaves the line's location unchanged
                                // and nothing prepared.
                                var posAlt = this.StockHelper.PosicionAlternativaConStock(Det.CODART_, nDep, Det.CANTID_);
                                if (posAlt.Item1 != 0)
                                {
                                    retval += "El artículo " + Det.CODART_ + ": " + Det.DESCRI_ + ", " + "\r\n";
                                    Det.UBICAR_ = posAlt.Item1;
                                    Det.PREPAR_ = posAlt.Item2 > Det.CANTID_ ? Det.CANTID_ : posAlt.Item2;
                                }

                            }
                            else
                            {
                                //No éntro en ninguna posición con esa regla de cantidad mínima.
                                //Me quedé por stock insuficiente en la posición principal.
                                //Tomo la posice, ahora no tomo la cantidad mínima sino todo lo que haya.
                                var dDataRows = dtReglasArticulos.AsEnumerable()
                                          .Where(r => FuncionesComunes.NNString(r["CODIGO_"]) == Det.CODART_ &&
                                          FuncionesComunes.NNInt16(r["DEPOSI_"]) == nDep &&
                                          FuncionesComunes.NNDecimal(r["CANCON_"]) - FuncionesComunes.NNDecimal(r["COLPREPAR_"]) > 0)
                                                   .OrderByDescending(r => FuncionesComunes.NNInt16(r["PRIORID_"])) // Ordenar por PRIORID_
                                                   .ThenByDescending(r => FuncionesComunes.NNDecimal(r["CANCON_"]) - FuncionesComunes.NNDecimal(r["COLPREPAR_"]));   // Luego ordenar por CANCON_

                                // Convertir a una lista si es necesario
                                List<DataRow> dr = dDataRows.ToList();

                                // No position in this deposit has any room left, so the line goes
                                // to the default position with an alert.
                                if (dr == null || dr.Count == 0)
                                {
                                    retval += "El artículo " + Det.CODART_ + ": " + Det.DESCRI_ + ", " + "\r\n";

                                    i++;
                                    //No hay stock de este artículo. Lo dejo en default.
                                    int ubicacionDefault = StockHelper.ObtenerPosicionXDefecto(Det.CODART_, true, nDep);
                                    Det.UBICAR_ = ubicacionDefault;
                                    if (!Det.Modificar())//No se pudo modificar.
                                    {
                                        throw new Exception("Error al querer grabar los datos del artículo " + Det.DESCRI_ + ".");
                                    }
                                    continue;//Pasa al próximo artículo.
                                }

                                DataRow consulta = dr[0];
                                decimal totalDisponible = FuncionesComunes.NNDecimal(consulta["CANCON_"]) - FuncionesComunes.NNDecimal(consulta["COLPREPAR_"]);
                                decimal diferencia = Det.CANTID_ - Det.PREPAR_;
                                Det.UBICAR_ = FuncionesComunes.NNInt32(consulta["NUMERO_"]);
                                // For example, needing 10 with rooms 6 and 8: UBICAR_ is the first
                                // position with PREPAR_ 6. TRANID_ takes the second position and
                                // AJUSTE_ is 4, so PREPAR_ reaches 10.
                                if (diferencia <= totalDisponible)
                                {
                                    Det.PREPAR_ = diferencia;
                                    consulta["COLPREPAR_"] = FuncionesComunes.NNDecimal(consulta["COLPREPAR_"]) + Det.PREPAR_;
                                }
                                else
                                {
                                    Det.PREPAR_ = totalDisponible;
                                    consulta["COLPREPAR_"] = FuncionesComunes.NNDecimal(consulta["COLPREPAR_"]) + Det.PREPAR_;
                                    if (dr.Count() > 1)
                                    {
                                        consulta = dr[1];
                                        totalDisponible = FuncionesComunes.NNDecimal(consulta["CANCON_"]) - FuncionesComunes.NNDecimal(consulta["COLPREPAR_"]);
                                        diferencia = Det.CANTID_ - Det.PREPAR_;
                                        retval += string.Format("Quedará parcialmente preparado. Se prepararán {0} del artículo ", totalDisponible) + Det.CODART_ + ": " + Det.DESCRI_ + ", en posición " + FuncionesComunes.NNString(consulta["UBIC_"]) + ".\r\n";

                                        Det.TRANID_ = FuncionesComunes.NNInt32(consulta["NUMERO_"]);
                                        if (diferencia <= totalDisponible)
                                        {
                                            Det.AJUSTE_ = (diferencia);
                                            Det.PREPAR_ += diferencia;
                                        }
                                        else
                                        {
                                            Det.AJUSTE_ = (totalDisponible);
                                            Det.PREPAR_ += totalDisponible;
                                        }
                                    }
                                }
                            }

                            ubicacion.NUMERO_ = Det.UBICAR_;
                            ubicacion.Validar();

                            // A manual position that is not a robot position is marked as state 2
                            // right away.
                            if (ubicacion.ROBOT_==false && ubicacion.MANUAL_ == true)
                            {
                                Det.ESTADO_ = (short)2;//Para que no me nieguen la posición.
                            }

                            if (!Det.Modificar())//No se pudo modificar.
                            {
                                throw new Exception("Error al querer grabar los datos del artículo " + Det.DESCRI_ + ".");
                            }

                            // Lots are linked only after the line is saved, for the amount that
                            // was actually prepared.
                            StockHelper.AsociarLotesFIFO(Det.NUMINT_, Det.PREPAR_);

                            if (Det.CANTID_ > Det.PREPAR_)
                            {
                                i++;
                            }
                        }
                    }
                }

                // Runs once after every line, with the header and the last line object passed by
                // reference.
                StockHelper.VerificaSiPasaAYaPreparado(ref mNoCon, ref Det);

                if (i > 0)
                {
                    retval += @$" Alertas encontradas: {i}.";
                }

                if (k > 0)
                {
                    // For example, k = 1 gives " 1 artículo fué reposicionado ..." and k = 3 gives
                    // " 3 artículos fueron reposicionados ...".
                    retval += @$" {k} {(k == 1 ? "artículo" : "artículos")} {(k == 1 ? "fué" : "fueron")} {(k == 1 ? "reposicionado" : "reposicionados")} por el check 'No órden venta'.";
                }

                // The log holds the full notice text, and the commit follows it. Any exception
                // before this point rolls back every line change made above.
                this.EN.GrabarLog("Nro. pedido", "Posicionamiento de artículos del pedido/reserva " + mNoCon.COMPRO_ + mNoCon.NROCOM_ + "\r\n" + retval, idPedido, "");
                EN.FinTransaccion();
                return retval + "Ok";

            }
            catch (Exception x)
            {
                Comunes.MyLogger.logger.Error("No se pudie actualizar las posiciones ", x);
                EN.RollbackTransaccion();
                return x.Message;
            }
        }

        /// <summary>
        /// Moves record idPedido to deposit nDep when needed, and sends lines whose location is in
        /// another deposit to the default position there. If any line has a unit price of 0, it
        /// recalculates the whole order through BEComproNoCon and reports every article whose
        /// subtotal stays at 0.
        /// </summary>
        public string ValidarDepYPrecioPedido(int idPedido, short nDep)
        {
            string retval = "";
            try
            {
                MOVNOCONTABLES mNoCon = new MOVNOCONTABLES(EN);
                mNoCon.NUMINT_ = idPedido;
                if (!mNoCon.Validar())
                {
                    throw new Exception("No se encontró el pedido en el sistema.");
                }

                if (mNoCon.DEPOSI_ != nDep)
                {
                    mNoCon.DEPOSI_ = nDep;
                    if (!mNoCon.Modificar())
                    {
                        throw new Exception("Error al querer modificar datos del pedido.");
                    }
                }

                DETMOVNOCONART Det = new DETMOVNOCONART(EN);
                UBICACIONES_ART ubicacion = new UBICACIONES_ART(EN);

                bool precion0 = false;
                //Me recorre cada artículo y su cantidad.
                foreach (DataRow row in this.StockHelper.DtPed.Rows)
                {
                    Det.SetProperty(row);
                    Det.Validar();
                    //Obtengo la configuración del artículo-UBICAR.
                    ubicacion.NUMERO_ = Det.UBICAR_;
                    ubicacion.Validar();
                    
                    // A location in another deposit is replaced by the article's default position
                    // in nDep.
                    if (ubicacion.DEPOSI_ != nDep)//pase a lista actualizar manual .Preguntar si cambio depósito.
                    {
                        int ubicacionDefault = StockHelper.ObtenerPosicionXDefecto(Det.CODART_, true, nDep);
                        Det.UBICAR_ = ubicacionDefault;
                        if (!Det.Modificar())//No se pudo modificar.
                        {
                            throw new Exception("Error al querer grabar los datos del artículo " + Det.DESCRI_ + ".");
                        }
                    }

                    if (Det.PREUNI_ == 0)
                    {
                        if (!precion0) precion0 = true;
                    }
                }

                // The recalculation runs once for the whole order, no matter how many lines had a
                // zero price. Rows with a zero subtotal get COLMARCA_ 0 before totals are
                // recalculated and saved.
                if (precion0)
                {
                    BEComproNoCon begnc = new BEComproNoCon(EN);
                    begnc.SetearDatos(idPedido, "", false);
                    begnc.UseCase = "Nro. pedido/Reserva: " + begnc.Codigo;
                    foreach (DataRow row in begnc.DtDet(idPedido, false, null).Rows)
                    {
                        begnc.SetArticulo(row, false, true);
                        begnc.CalcSubTot(row);
                        if (FuncionesComunes.NNDecimal(row["COLSUBTOT_"]) == 0)
                        {
                            row["COLMARCA_"] = 0;
                            retval += "El Artículo " + FuncionesComunes.NNString(row["CODIGO_"]) + ", tuvo precio cero. \r\n";
                        }
                    }

                    begnc.CalcTot();

                    string errMod = "";
                    begnc.ModificarNoAplicado(new List<DataRow>(), ref errMod);

                }
                return retval;
            }
            catch (Exception x)
            {
                // Any failure returns a fixed message rather than the exception text, and changes
                // already saved are not undone.
                Comunes.MyLogger.logger.Error("No se pudieron actualizar las posiciones.", x);
                return "No se pudieron actualizar las posiciones.";
            }
        }

        /// <summary>
        /// Agrega en la posición virtual de ajuste la cantidad que no se pudo preparar.
        /// </summary>
        public List<DET_MOV_ARTICULOS> GetListaDeAjustePorFaltante(int idPedido)
        {
            // Lists, for each line of record idPedido whose prepared amount differs from the
            // ordered one, an adjustment of minus its PENDEN_ at the line's location. For example,
            // PENDEN_ 3 at location 12 gives article, -3, 12.
            List<DET_MOV_ARTICULOS> lstRet = new List<DET_MOV_ARTICULOS>();
            DETMOVNOCONART detMovNoCon = new DETMOVNOCONART(EN);
            detMovNoCon.Consultar(detMovNoCon.dt, "where numint_ = " + idPedido + " and prepar_ != cantid_ ");
            if (detMovNoCon.dt != null && detMovNoCon.dt.Rows.Count > 0)
            {
                foreach (DataRow row in detMovNoCon.dt.Rows)
                {
                    lstRet.Add(new DET_MOV_ARTICULOS(EN)
                    {
                        ARTICU_ = FuncionesComunes.NNString(row["CODART_"]),
                        CANTID_ = -1 * FuncionesComunes.NNDecimal(row["PENDEN_"]),//PENDEN_ lo uso para cuando hay que migrar datos de otra empresa
                        UBICAR_ = FuncionesComunes.NNInt32(row["UBICAR_"]),
                    }
                    );
                }
            }
            return lstRet;
        }

        /// <summary>
        /// Realiza el ajuste del stock faltante al stock faltante
        /// </summary>
        public void AjustarStkPosicion(string sCompro, int ubicacion, List<DET_MOV_ARTICULOS> listaAjustar, int ubicacionOrigen = 0, string strObse = "")
        {
            // Saves one adjustment remito in deposit ubicacion through a new BEComproStock. It
            // returns silently when the list is empty, the location is unknown or the code stays
            // empty after assignment. A failed save is only logged.
            if (listaAjustar.Count == 0)
            {
                return;
            }              

            UBICACIONES_ART ubi = new UBICACIONES_ART(EN);
            ubi.NUMERO_ = ubicacion;

            if (!ubi.Validar())
            {
                return;
            }

            BEComproStock beCompro = new BEComproStock(EN);
            beCompro.Codigo = sCompro;

            if (beCompro.Codigo == "")
            {
                return;
            }

            beCompro.EN.UseCase = "Ajuste de stock: " + sCompro;
            beCompro.PtoVta = 1;
            beCompro.Letra = "X";
            beCompro.GetProximoNro(1, 0, false);
            // The number is built from the point of sale, the next number and the letter. For
            // example, point of sale 1, number 45 and letter X give "00010000045X".
            beCompro.MovArticulos.NROCOM_ = beCompro.PtoVta.ToString("0000") + beCompro.Numero.ToString("0000000") + beCompro.Letra;
            beCompro.MovArticulos.DEPOSI_ = ubi.DEPOSI_;
            beCompro.MovArticulos.FECHA_ = EN.FechaServer();
            beCompro.MovArticulos.OBSERV_ = strObse;

            beCompro.NoAtomico = this.NoAtomico;

            string datosErrores = "";
            foreach (DET_MOV_ARTICULOS det in listaAjustar)
            {
                // Each item is added at the target location. When an origin location is given, an
                // opposite row is added there too, so for example -3 at location 10 is paired with
                // +3 at location 20.
                beCompro.AddArt(det.ARTICU_, "", det.CANTID_, 0, 0, 0, 0, "", ubicacion);
                if (ubicacionOrigen > 0)
                {
                    beCompro.AddArt(det.ARTICU_, "", det.CANTID_ * -1, 0, 0, 0, 0, "", ubicacionOrigen);
                }

                datosErrores += "Artículo: " + det.ARTICU_ + "-Cantidad: " + det.CANTID_.ToString() + "\r\n";
            }

            string strErr = "";
            // Grabar returns 0 on failure. Since NoAtomico is copied from this instance, the
            // adjustment joins the caller's transaction setting.
            if (beCompro.Grabar(ref strErr) == 0)
            {
                Comunes.MyLogger.logger.Error("No se ajustó el stock por el error {Error}. {Datos}", strErr, datosErrores);
                return;
            }
            Comunes.MyLogger.logger.Information("Se ajustó el stock por faltante en las siguientes posiciones.", datosErrores);
        }
    }
}
