/*
 * Receipt operations that work on the shared header (Cab), entry (Asi) and receipt type (Com).
 * They save a cancelled receipt together with its accounting entry, read auto-entry templates,
 * check accounts, close a cash shift with an optional fiscal Z close, and scale header amounts by
 * a currency rate. The file also holds an AFIP purchase import: LeerCsvAfip parses the CSV through
 * LlenarDtDesdeCsv and fills each row through ProcesarFila, FiltrarComprobantesAfip narrows the
 * rows, and CargarComprobantesAfip turns each remaining row into a new purchase receipt and saves
 * it. CargarComprobantesAfip reads the COM_CODIGO, ASICTACTE, FECVTO and IMPUTAR columns that
 * LeerCsvAfip adds, so its input must come from that method. GrabarCancelado always runs its own
 * transaction, while CerrarTurnoCaja leaves the transaction to the caller when NoAtomico is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using SylaVel;
using BE_Tesoreria;
using BE_Ventas;
using Comunes;
using Newtonsoft.Json;
using CsvHelper;
using static Comunes.FuncionesComunes;

namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {
        /// <summary>
        /// Generator of a table's numbers for one branch: the table name followed by the branch
        /// (deposit) number, as BETesoreria takes ASIENTOS1.
        /// </summary>
        private static string GetGeneratorName(string tabla, int deposito)
        {
            return tabla + deposito.ToString();
        }


        /// <summary>
        /// Writes a cancelled receipt inside one transaction. It draws a new entry number for the
        /// user's branch, saves the entry, saves the header pointing at that entry, records the
        /// balance-control transaction and the log, then commits. It returns the entry number, or 0
        /// after rolling back on any failure; errors are reported through HayEvento with code
        /// "GC-MsgErr01" and not thrown.
        /// </summary>
        public int GrabarCancelado()
        {
            try
            {
                // GRABO CANCELADO
                // Asiento contable
                EN.DB.InicioTransaccion();
                // The number comes from a generator named per branch, so each branch draws from
                // its own sequence; ASINUM_ below copies it so the entry also carries its own
                // number.
                Asi.NUMERO_ = EN.DB.Gen_ID(GetGeneratorName(TABLAS.ASIENTOS, (int)EN.Usuario.DEPOSI_), 1);
                Asi.FECHA_ = FechaValida(Cab.FECHA_);
                // CONCEP_ is built from the observation as it is before the "Comp. Grabado: "
                // prefix is added further down, and it is reused trimmed for GraboTran.
                Asi.CONCEP_ = "CANCCTACTE-" + Cab.COMPRO_ + " " + Com.LABEL_ + " " + NroComMostrar + " " + Cab.TITULA_ + " " + Cab.OBSERV_;
                Asi.TIPO_ = NNInt16((int)ETipoAsientos.Normal);
                Asi.OCULTA_ = false;
                // A branch already set on the entry is kept and only a zero falls back to the
                // user's branch, while ASIDEP_ always takes the user's branch.
                if (Asi.DEPOSI_ == 0)
                    Asi.DEPOSI_ = EN.Usuario.DEPOSI_;
                Asi.ASIDEP_ = EN.Usuario.DEPOSI_;
                Asi.ASINUM_ = Asi.NUMERO_;
                Asi.RESPON_ = EN.Usuario.NUMERO_;
                Asi.UNINEG_ = Cab.UNINEG_;
                Asi.FECING_ = EN.FechaServer();
                Asi.PRESUP_ = EsPresupuesto;
                Asi.SUBTIP_ = 0;
                Asi.HORA_ = DateTime.Now.TimeOfDay;
                // Throwing here sends control to the catch, which rolls back, so none of the
                // writes made so far stay.
                if (!Asi.Agregar())
                {
                    throw new Exception("Error al grabar asiento");
                }
                // Grabo el comprobante cancelado
                Cab.ASIENT_ = Asi.NUMERO_;
                Cab.FECHA_ = NNDate(Cab.FECHA_);
                Cab.FECVEN_ = NNDate(Cab.FECVEN_);
                // FECANU_ carries the entry's server timestamp only for this save. It is reset to
                // the null date right after, so the header in memory does not keep a cancellation
                // date for later saves; the catch resets it too.
                Cab.FECANU_ = Asi.FECING_;
                Cab.NROCOM_ = NroComGraba;
                // The prefix stays in Cab.OBSERV_ after the save, so the log text below and any
                // later use of this object see it.
                Cab.OBSERV_ = "Comp. Grabado: " + Cab.OBSERV_;
                if (!Cab.Agregar())
                {
                    throw new Exception("Error al grabar comprobante");
                }
                Cab.FECANU_ = NNDate(null);

                // Graba transacciones para el control de Saldos
                EN.GraboTran(Com.TABLA_, "SC", Asi.ASIDEP_, Asi.NUMERO_, Com.CODIGO_, (EsPresupuesto ? 1 : 2), Asi.CONCEP_.Trim(), PtoVta, Cta.ZONA_);

                string strLog = "COMPROBANTE: " + Cab.COMPRO_ + " " + Com.LABEL_ + " " + NroComMostrar + " - "
                                + Cab.TITULA_ + " " + Cab.OBSERV_;

                // Grabar en el log
                EN.GrabarLog(UseCase, strLog, Cab.ASIENT_, "");

                // confirmo
                EN.DB.FinTransaccion();
                return Asi.NUMERO_;

            }
            catch (Exception e)
            {
                Cab.FECANU_ = NNDate(null);
                // The rollback comes first; the error log below is written after it.
                EN.DB.RollbackTransaccion();
                FuncionesComunes.WriteLog(e, "Grabar Cancelado COM: " + Cab.COMPRO_ + "-" + NroComGraba);
                HayEvento?.Invoke("GC-MsgErr01", e.Message);
                string strLog = "ERROR AL GRABAR: \r\nCOMPROBANTE: " + e.Message + " - " + Cab.COMPRO_ + " " + Com.LABEL_ + " " + NroComMostrar + " - "
                                + Cab.TITULA_ + " " + Cab.OBSERV_;
                // Grabar en el log
                EN.GrabarLog(UseCase, strLog, Cab.ASIENT_, "");
                // A return of 0 tells the caller that nothing from this call was kept.
                return 0;
            }
        }

        /// <summary>
        /// Returns the auto-entry template lines for one business unit and receipt code, joined to
        /// the chart of accounts. When sCom is given it replaces the current receipt's code. An Imp
        /// above zero narrows the result to one imputation type; otherwise every line with IMP_COD
        /// above zero is returned. Rows are ordered by IMP_COD, then by CUE_AFIP descending.
        /// </summary>
        public DataTable AutoAsiento(short Imp = 0, string sCom = "")
        {
            // OBTIENE EL DT CON EL AUTOASIENTO DE LA OPERACIÓN
            AUTOASIENTO autoAsi = new AUTOASIENTO(EN);
            // Clearing first keeps parameters left over from an earlier query from being sent with
            // this one.
            EN.DB.ClearAllParameters();
            // A header without a business unit uses the user's unit, e.g. Cab.UNINEG_ 0 with user
            // unit 3 queries unit 3.
            EN.DB.AddParameter("UNINEG_", (short)(Cab.UNINEG_ == 0 ? EN.Usuario.UNINEG_ : Cab.UNINEG_));

            if (string.IsNullOrEmpty(sCom)) 
            {
                EN.DB.AddParameter("COD_COM", Com.CODIGO_);
            }
            else 
            {
                EN.DB.AddParameter("COD_COM", sCom);
            }


            // The LEFT JOIN keeps template lines whose account is not in PLANCUENTAS; their CUE
            // columns come back null.
            string strSql = "SELECT AUT.CUE_COD,AUT.CUE_DEBE,AUT.CUE_HABER,CUE.CUE_DESCRI,CUE.CUE_TIPOUN,CUE.CUE_UNIMED,SC,CUE.CUE_OCULTA,AUT.UNINEG,CUE.CUE_PROV,CUE.CUE_ZONA,AUT.IMP_COD,CUE.CUE_ASIVEN," +
                             "CUE.CUE_ADJASI,AUT.CONDICION,AUT.CAMPODEBE,AUT.CAMPOHABER,CUE_ASICOM,CUE.CUE_CAASIEN,AUT.AU_HABDEB,CUE.CUE_AFIP,CUE.CUE_TIPCUE,AUT.UNINEG,AUT.AU_MONEDA,CUE.CUE_BANCO,CUE.CUE_TIPCOM " +
                             "FROM AUTOASIENTOS AUT " +
                             "LEFT JOIN PLANCUENTAS AS CUE ON AUT.CUE_COD = CUE.CUENTA WHERE AUT.UNINEG = @UNINEG_ AND AUT.COD_COM=@COD_COM";
            if (Imp > 0)
            {
                strSql += " AND AUT.IMP_COD=@TIPO_IMPUTACION";
                EN.DB.AddParameter("TIPO_IMPUTACION", Imp);
            }
            else
            {
                strSql += " AND AUT.IMP_COD>0";
            }
            strSql += " ORDER BY AUT.IMP_COD,CUE.CUE_AFIP DESC";

            return EN.Query(strSql);
        }

        /// <summary>
        /// True only when the first perceptions account is set, Esimputable rejects it (for example
        /// it ends in "0000" or is not 12 characters long), and LlevaPercepciones holds.
        /// </summary>
        public bool ConGrillaDePercepciones()
        {
            string sCuenta = GetCuenta(FuncionesComunes.EImputaciones.PERCEPCIONES_1);
            return (!string.IsNullOrEmpty(sCuenta) && !Esimputable(sCuenta) && LlevaPercepciones);
        }

        /// <summary>
        /// Returns the description of the discount-in-invoice account. The result is an empty
        /// string unless card-settlement mode or AceptaDtosConIVA is on, the account is imputable,
        /// and PLANCUENTAS.Validar finds it.
        /// </summary>
        public string AceptaDtosConIVADescri()
        {
            string strDescri = "";
            if (EnModoLiqTar || AceptaDtosConIVA)
            {
                string sCta = GetCuenta(FuncionesComunes.EImputaciones.DESCUENTO_EN_FACTURA);
                if (Esimputable(sCta))
                {
                    PLANCUENTAS cta = new PLANCUENTAS(EN) { CUENTA_ = sCta };
                    if (cta.Validar())
                    {
                        strDescri = cta.DESCRI_;
                    }
                }
            }
            return strDescri;
        }

        /// <summary>
        /// A 12-character code whose last four characters are not "0000" counts as imputable:
        /// "110201000015" gives true, "110201000000" gives false, and an empty or 10-character code
        /// gives false.
        /// </summary>
        public bool Esimputable(string sCuenta)
        {
            // Devuelve FALSE si la cuenta es para una subcuenta
            return (!string.IsNullOrEmpty(sCuenta) && sCuenta.Length == 12 && FuncionesComunes.Right(sCuenta, 4) != "0000");
        }

        /// <summary>
        /// These convenience overloads discard the error text; without conCierreZ no fiscal Z close
        /// is done.
        /// </summary>
        public bool CerrarTurnoCaja(int nroTurno, bool conCierreZ)
        {
            string strErr = "";
            return CerrarTurnoCaja(nroTurno, conCierreZ, ref strErr);
        }

        public bool CerrarTurnoCaja(int nroTurno)
        {
            string strErr = "";
            return CerrarTurnoCaja(nroTurno, false, ref strErr);
        }

        /// <summary>
        /// When NoAtomico is set the caller owns the transaction, so this method neither opens,
        /// commits nor rolls back. A false result from TesoreriaHelper is turned into an exception,
        /// so a normal return always yields true. Failures reach the caller as exceptions, with
        /// strErr holding the helper's message.
        /// </summary>
        public bool CerrarTurnoCaja(int nroTurno, bool conCierreZ, ref string strErr)
        {
            bool blnOk;
            try
            {
                if (!NoAtomico) EN.DB.InicioTransaccion();
                // The Z close runs before the shift close, and a rollback does not undo it at the
                // printer. When DriverFiscal is null the Z step is skipped without error.
                if (conCierreZ)
                {
                    // cierre Z en la impresora fiscal
                    if (DriverFiscal != null)
                        if (DriverFiscal.IniciarConexion())
                        {
                            DriverFiscal.CierreZ();
                            DriverFiscal.FinConexion();
                        }
                        else
                        {
                            throw new Exception("Error al conectarse con la Impresora Fiscal para realizar el Cierre Z!");
                        }
                }

                blnOk = TesoreriaHelper.CerrarTurnoCaja(nroTurno, ref strErr);
                if (!blnOk)
                    throw new Exception(strErr);
                if (!NoAtomico) EN.DB.FinTransaccion();
            }
            catch (Exception ex)
            {
                if (!NoAtomico) EN.DB.RollbackTransaccion();
                throw ex;
            }
            return blnOk;
        }

        // AFIP
        public DataTable LeerCsvAfip(string filePath)
        {
            // Builds the import table. It parses the CSV into the typed columns, adds working
            // columns, then fills them for each row whose FCT_TIPO matches COM_GRMVAFIP in
            // SC_COMPRO_DEF, using the first match. Any failure is wrapped in an exception whose
            // inner exception is the cause.
            try
            {
                DataTable dt = CrearColumnasDtAfip();
                // The whole receipt-type table is read; rows whose type does not match keep
                // COM_CODIGO, ASICTACTE and YAEXISTE empty.
                DataTable dtTipoCom = EN.Query(@"SELECT COM_COD,COM_GRMVAFIP,COM_LETRA
                                           FROM SC_COMPRO_DEF");
                LlenarDtDesdeCsv(filePath, dt);

                // These columns are added after the CSV load, so LlenarDtDesdeCsv never maps them.
                // They start as DBNull until ProcesarFila fills them, and CargarComprobantesAfip
                // later reads IMPUTAR and writes LEIDO.
                dt.Columns.Add("IMPUTAR", typeof(decimal));
                dt.Columns.Add("FECVTO", typeof(DateTime));
                dt.Columns.Add("COM_CODIGO");
                dt.Columns.Add("COM_LETRA");
                dt.Columns.Add("ASICTACTE");
                dt.Columns.Add("RESTA", typeof(decimal));
                dt.Columns.Add("PERCEP", typeof(decimal));
                dt.Columns.Add("YAEXISTE");
                dt.Columns.Add("LEIDO");

                // Recorrer las filas del DataTable
                foreach (DataRow row in dt.Rows)
                {
                    // Buscar el código de tipo y letra en dtTipoCom
                    string codigoTipo = row["FCT_TIPO"].ToString();
                    DataRow[] foundRows = new DataRow[] { };
                    // The type is placed into the filter as a bare number. An empty FCT_TIPO
                    // leaves "COM_GRMVAFIP = ", so Select throws and the whole read ends in the
                    // wrapped exception.
                    foundRows = dtTipoCom.Select("COM_GRMVAFIP = " + codigoTipo + "");

                    // Si el código existe en dtTipoCom, carga los valores correspondientes
                    if (foundRows.Length > 0)
                    {
                        DataRow tipoComprobanteRow = foundRows[0];
                        ProcesarFila(row, tipoComprobanteRow);
                    }
                }
                return dt;
            }
            catch (Exception ex)
            {
                throw new Exception("Error al leer el CSV: ", ex);
            }
        }

        /// <summary>
        /// Fills the working columns of one CSV row from its matched receipt type: the due date,
        /// code and letter, the current account number from BuscarCtaCte, the amount difference and
        /// the already-imported flag. Errors are rethrown as a plain Exception that carries only
        /// the message.
        /// </summary>
        private void ProcesarFila(DataRow row, DataRow tipoCom)
        {
            try
            {
                // La fecha de vencimiento toma la fecha de emisión
                row["FECVTO"] = row["FCT_FECHA"];
                // Extraer el tipo y la letra del código
                row["COM_CODIGO"] = tipoCom["COM_COD"].ToString();
                // This reads COM_LETRA from a row selected with COM_COD, COM_GRMVAFIP and COM_LETRA.
                row["COM_LETRA"] = tipoCom["COM_LETRA"].ToString();

                // Convertir el UMO a cuenta contable
                EN.AddParameter("UMO", NNInt16(row["FCT_UMO"]));
                // Hyphens are stripped so the same document number is used in both lookups, e.g.
                // "12-345-6" becomes "123456".
                string nroUMO = NNString(row["FCT_PUESTO"]).Replace("-", "");
                EN.AddParameter("MERCADO", nroUMO);
                int CtaCte = EN.DB.GetNumber("BuscarCtaCte");
                // EN TABLA CLIENTES BUSCAR UMO --> CUENTA CONTABLE --> CC
                row["ASICTACTE"] = CtaCte;

                // CALCULAR LA DIFERENCIA ENTRE LOS MONTOS
                // Obtener los valores de cada campo
                decimal ingGrav = NNDecimal(row["FCT_INGRESOS_GRAVADOS"]);
                decimal inGrIm = NNDecimal(0);
                decimal ingNoGrav = NNDecimal(row["FCT_INGRESOS_NO_GRAVADOS"]);
                decimal impExe = NNDecimal(row["FCT_IMPORTE_EXENTO"]);
                decimal otrosTributos = NNDecimal(row["FCT_OTROS_TRIBUTOS"]);
                decimal iva = NNDecimal(row["FCT_IVA"]);  
                decimal impTot = NNDecimal(row["FCT_IMPORTE_TOTAL"]);
                // inGrIm is always zero here and no perception is passed, so RESTA is the total
                // minus the six CSV amounts.
                row["RESTA"] = CalcularDiferenciaMontosAfip(ingGrav, inGrIm, ingNoGrav, impExe, otrosTributos, iva, impTot);

                // IMPUTAR and PERCEP start at zero instead of DBNull; CargarComprobantesAfip reads
                // IMPUTAR through NNDecimal.
                row["IMPUTAR"] = 0.00m;
                row["PERCEP"] = 0.00m;

                // Analizar si el registro ya existe
                EN.DB.AddParameter("FctNumero", row["FCT_TIPO"]);
                EN.DB.AddParameter("NroCom", nroUMO);
                // FCT_NUMERO is left-padded to eight digits, e.g. "123" becomes "00000123", and
                // bound as the FCT_PTO_VTA value for SC_COMPROAFIP2.
                string ptoVenta = row["FCT_NUMERO"].ToString().PadLeft(8, '0');
                EN.DB.AddParameter("FctPtoVta", ptoVenta);

                string strSql = @"SELECT COMP_ASI FROM SC_COMPROAFIP2 WHERE FCT_NUMERO = @FctNumero AND NROCOM = @NroCom AND FCT_PTO_VTA = @FctPtoVta";
                // YAEXISTE becomes true when any matching row exists; otherwise it stays DBNull,
                // never false.
                if (EN.Query(strSql).Rows.Count > 0) 
                {
                        row["YAEXISTE"] = true;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        // Método para llenar un DataTable desde un archivo CSV
        private void LlenarDtDesdeCsv(string filePath, DataTable dataTable)
        {
            // Reads a semicolon-separated CSV with the invariant culture and adds one DataTable
            // row per data line, copying only the headers listed in the mapping into their
            // columns. Empty fields get defaults by column type: 0 for decimals, DateTime.MinValue
            // for dates and an empty string for text. Errors are rethrown as a plain Exception
            // that carries only the message.
            try
            {
                // Configurar la lectura del CSV
                var config = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = ";",
                    IgnoreBlankLines = true,
                };

                // Mapeo de los encabezados del CSV a las columnas del DataTable
                var columnMapping = new Dictionary<string, string>
                {
                    { "Fecha de Emisión", "FCT_FECHA" },
                    { "Tipo de Comprobante", "FCT_TIPO" },
                    { "Punto de Venta", "FCT_PTO_VTA" },
                    { "CUIT", "FCT_TIPODOC" },
                    { "Número Desde", "FCT_NUMERO" },
                    { "Cod. Autorización", "FCT_COEMI" },
                    { "Tipo Doc. Emisor", "FCT_UMO" },
                    { "Nro. Doc. Emisor", "FCT_PUESTO" },
                    { "Denominación Emisor", "FCT_RAZSOC" },
                    { "Tipo Cambio", "FCT_TCAMB" },
                    { "Moneda", "FCT_MONID" },
                    { "Imp. Neto Gravado", "FCT_INGRESOS_GRAVADOS" },
                    { "Imp. Neto No Gravado", "FCT_INGRESOS_NO_GRAVADOS" },
                    { "Imp. Op. Exentas", "FCT_IMPORTE_EXENTO" },
                    { "Otros Tributos", "FCT_OTROS_TRIBUTOS" },
                    { "FCT_IVA", "FCT_IVA" },
                    { "Imp. Total", "FCT_IMPORTE_TOTAL" }
                };

                // Leer el archivo CSV
                using (var reader = new StreamReader(filePath))
                using (var csv = new CsvReader(reader, config))
                {
                    // Leer la primera línea (el encabezado) manualmente
                    csv.Read(); // Leer la primera línea del archivo (encabezado)
                    // ReadHeader, called after the first Read, loads the header row that GetField
                    // by name needs for every later row.
                    csv.ReadHeader(); // Leer y procesar el encabezado

                    // Continuar leyendo las filas
                    while (csv.Read())
                    {
                        DataRow newRow = dataTable.NewRow();

                        // Mapear los campos del CSV a las columnas del DataTable
                        foreach (var column in columnMapping)
                        {
                            var csvColumn = column.Key;  // Encabezado en el CSV
                            var dtColumn = column.Value; // Columna del DataTable

                            // Si la columna no está vacía, realizar la conversión o asignación
                            if (!string.IsNullOrEmpty(csv.GetField(csvColumn)))
                            {
                                // Si la columna es decimal, realizar la conversión
                                if (dataTable.Columns[dtColumn].DataType == typeof(decimal))
                                {
                                    // Decimal text goes through ConvertToDecimal, which accepts
                                    // either a comma or a point as the separator.
                                    newRow[dtColumn] = ConvertToDecimal(csv.GetField(csvColumn)); // Realizar la conversión
                                }
                                // Si la columna es de tipo DateTime, formatear la fecha
                                else if (dataTable.Columns[dtColumn].DataType == typeof(DateTime))
                                {
                                    // Dates must be eight digits in year-month-day order; any
                                    // other form throws FormatException and stops the whole load.
                                    // The typed column turns the formatted string back into a
                                    // DateTime.
                                    DateTime fecha = DateTime.ParseExact(csv.GetField(csvColumn), "yyyyMMdd", CultureInfo.InvariantCulture);
                                    newRow[dtColumn] = fecha.ToString("yyyy-MM-dd"); // Formatear la fecha
                                }
                                else
                                {
                                    newRow[dtColumn] = csv.GetField(csvColumn); // Asignar directamente otros valores
                                }
                            }
                            else
                            {
                                // Asignar valor predeterminado cuando el campo está vacío
                                if (dataTable.Columns[dtColumn].DataType == typeof(decimal))
                                {
                                    newRow[dtColumn] = 0.0m; // Asignar 0 a columnas decimales
                                }
                                else if (dataTable.Columns[dtColumn].DataType == typeof(DateTime))
                                {
                                    // An empty date becomes DateTime.MinValue, so the DateTime
                                    // cast in FiltrarComprobantesAfip still succeeds.
                                    newRow[dtColumn] = DateTime.MinValue.ToString("yyyy-MM-dd");
                                }
                                else
                                {
                                    newRow[dtColumn] = string.Empty; // Asignar una cadena vacía a los campos de texto
                                }
                            }
                        }

                        // Agregar la fila al DataTable
                        dataTable.Rows.Add(newRow);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// A comma becomes a point before parsing, so "1234,56" and "1234.56" both give 1234.56. A
        /// value with both grouping and decimal marks, such as "1.234,56", becomes "1.234.56" and
        /// Parse throws FormatException.
        /// </summary>
        private decimal ConvertToDecimal(string value)
        {
            // Convertir coma a punto si es necesario
            value = value.Replace(",", ".");

            // Intentar convertir el valor a decimal
            return decimal.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Columns without a type are strings. Only FCT_FECHA is DateTime and the six amount
        /// columns are decimal, and LlenarDtDesdeCsv checks these types to choose its conversion.
        /// </summary>
        private DataTable CrearColumnasDtAfip()
        {
            DataTable dt = new DataTable
            {
                Columns =
                {
                    { "FCT_FECHA", typeof(DateTime) },
                    "FCT_TIPO",
                    "FCT_PTO_VTA",
                    "FCT_TIPODOC",
                    "FCT_NUMERO",
                    "FCT_COEMI",
                    "FCT_UMO",
                    "FCT_PUESTO",
                    "FCT_RAZSOC",
                    "FCT_TCAMB",
                    "FCT_MONID",
                    { "FCT_INGRESOS_GRAVADOS", typeof(decimal) },
                    { "FCT_INGRESOS_NO_GRAVADOS", typeof(decimal) },
                    { "FCT_IMPORTE_EXENTO", typeof(decimal) },
                    { "FCT_OTROS_TRIBUTOS", typeof(decimal) },
                    { "FCT_IVA", typeof(decimal) },
                    { "FCT_IMPORTE_TOTAL", typeof(decimal) },
                }
            };
            return dt;
        }

        /// <summary>
        /// Returns impTot minus the sum of all the other amounts, IVA and percep included. Example:
        /// ingGrav 100, iva 21, otrosTributos 5 and impTot 121 give 121 - 126 = -5; a positive
        /// result means the total is larger than its parts.
        /// </summary>
        public decimal CalcularDiferenciaMontosAfip(decimal ingGrav, decimal inGrIm, decimal ingNoGrav, decimal impExe, decimal otrosTributos, decimal iva, decimal impTot, decimal percep = 0)
        {
            decimal totalSinIVA = ingGrav + inGrIm + ingNoGrav + impExe + otrosTributos + iva + percep;
            decimal diferencia = impTot - totalSinIVA;
            return diferencia;
        }

        // Método para filtrar comprobantes según criterios específicos
        public DataTable FiltrarComprobantesAfip(DataTable dtComprobantes, Dictionary<string, object> filtros = null)
        {
            // Clone copies only the schema; each row that passes every filter present is copied in
            // with ImportRow. When filtros is null, every row is copied.
            DataTable dtFiltrado = dtComprobantes.Clone();

            foreach (DataRow fila in dtComprobantes.Rows)
            {
                // Aplicar filtros de forma reutilizable
                if (filtros != null)
                {
                    // Filtro por rango de fechas
                    if (filtros.ContainsKey("FechaInicio") && filtros.ContainsKey("FechaFin"))
                    {
                        DateTime fechaInicio = (DateTime)filtros["FechaInicio"];
                        DateTime fechaFin = (DateTime)filtros["FechaFin"];

                        DateTime fechaEmision = (DateTime)fila["FCT_FECHA"];
                        if (fechaEmision < fechaInicio || fechaEmision > fechaFin)
                            continue;
                    }

                    // Filtro por puesto (coincidencia exacta)
                    if (filtros.ContainsKey("RazonSocial"))
                    {
                        // The RazonSocial entry is compared with FCT_PUESTO as an exact,
                        // case-sensitive match.
                        string razonSocialFiltro = filtros["RazonSocial"].ToString();
                        if (fila["FCT_PUESTO"].ToString() != razonSocialFiltro)
                            continue;
                    }

                    // Filtro por tipo de comprobante exacto
                    if (filtros.ContainsKey("FCT_TIPO"))
                    {
                        string nroComprobanteFiltro = filtros["FCT_TIPO"].ToString();
                        if (fila["FCT_TIPO"].ToString() != nroComprobanteFiltro)
                            continue;
                    }
                }

                dtFiltrado.ImportRow(fila);
            }

            return dtFiltrado;
        }

        // Método para cargar las facturas de compra a la bd
        public DataTable CargarComprobantesAfip(DataTable dtComprobantesACargar, Dictionary<string, Dictionary<string, object>> dicPercepciones)
        {
            // For each row it builds a new purchase receipt, adds one line for each non-zero
            // amount group plus perception lines from dicPercepciones, saves the receipt and
            // writes the outcome into LEIDO. Rows are saved one at a time, so an exception in a
            // later row leaves the earlier ones saved. The exception is rethrown as a plain
            // Exception with only the message.
            try
            {
                foreach (DataRow row in dtComprobantesACargar.Rows)
                {
                    // Obtengo los datos para grabar la factura de compra
                    // Crea una instancia comprobante de compra
                    BEComproCon objBEComproComEncOld = new BEComproCon(EN)
                    {
                        Codigo = NNString(row["COM_CODIGO"]),
                        NroCtaCte = NNInt32(row["ASICTACTE"]),
                        PtoVta = NNInt16(row["FCT_PTO_VTA"]),
                        Numero = NNInt32(row["FCT_NUMERO"]),
                        Letra = NNString(row["COM_LETRA"])
                    };

                    decimal impGravado= NNDecimal(row["FCT_INGRESOS_GRAVADOS"]);
                    decimal impImputar  = NNDecimal(row["IMPUTAR"]);
                    decimal impIva      = NNDecimal(row["FCT_IVA"]);
                    decimal impOtTrib   = NNDecimal(row["FCT_OTROS_TRIBUTOS"]);//FACTURA_Total_Otros_Trib
                    decimal impExentos  = NNDecimal(row["FCT_IMPORTE_EXENTO"]);//FACTURA_Conceptos_Importe_Exento
                    decimal impNoGrav   = NNDecimal(row["FCT_INGRESOS_NO_GRAVADOS"]);
                    // Exempt and non-taxed amounts share a single line, e.g. 10 exempt plus 5
                    // non-taxed gives 15.
                    decimal nograb      = impExentos + impNoGrav;
                    //Datos del Encabezado
                    objBEComproComEncOld.Cab.TITULA_ = NNString(row["FCT_RAZSOC"]);
                    objBEComproComEncOld.Cab.OBSERV_ = NNString(row["FCT_COEMI"]);
                    objBEComproComEncOld.Cab.FECHA_ = NNDateTime(row["FCT_FECHA"]);
                    objBEComproComEncOld.Cab.FECVEN_ = NNDateTime(row["FECVTO"]);
                    objBEComproComEncOld.Cab.IVA1_ = impIva;
                    objBEComproComEncOld.Cab.NETO1_ = impGravado;
                    objBEComproComEncOld.Cab.NOGRAB_ = nograb;
                    objBEComproComEncOld.Cab.TOTAL_ = NNDecimal(row["FCT_IMPORTE_TOTAL"]);
                    EN.AddParameter("FCT_MONID", NNString(row["FCT_MONID"]));
                    // BuscarMoneda turns the CSV currency text into the number stored in MONEDA_.
                    int idMoneda = EN.DB.GetNumber("BuscarMoneda");
                    objBEComproComEncOld.Cab.MONEDA_ = NNInt16(idMoneda);
                    // The exchange rate is kept as a decimal, so fractional rates keep their
                    // decimals.
                    objBEComproComEncOld.Cab.TASA_ = NNDecimal(row["FCT_TCAMB"]);
                    // Obtengo datos de parámetros de la bd
                    if (!EN.PH.Setear("IMP-CA-FD")) throw new Exception("Parámetro no encontrado ('IMP-CA-FD') ");
                    // TEXTO2_ must hold at least two comma-separated codes: the first for the
                    // taxed-amount line and the second for the exempt and non-taxed line. With
                    // fewer codes, indexing [1] throws. TEXTO1_, MEMO1_ and MEMO2_ hold the codes
                    // for the IMPUTAR line, the dictionary perception lines and the other-taxes
                    // line.
                    string codArtFCred = EN.PH.TEXTO2_.Split(',')[0];
                    string codArtRecargoconFD = EN.PH.TEXTO2_.Split(',')[1];
                    // Cuenta Contable para Ing. gravados
                    string ctaIngGravados   = EN.PH.TEXTO1_;
                    string ctaPercepIva     = EN.PH.MEMO1_;
                    string ctaPercepConv    = EN.PH.MEMO2_;
                    // Traigo la cuenta por la que se reliza el asiento contable de compra
                    EN.PH.Setear("CTA-WCA-1");
                    // NUMER1_, read after the "CTA-WCA-1" parameter, is the rate passed for the
                    // taxed and IMPUTAR lines.
                    decimal PSTasaIVA1 = EN.PH.NUMER1_;

                    // The taxed line carries that rate only when the CSV shows IVA above zero;
                    // otherwise it is added with a rate of 0.
                    if (impGravado != 0.00M)
                    {
                        objBEComproComEncOld.AddArt(
                            codArtFCred,
                            1.00M,
                            impGravado,
                            impIva > 0.00M ? PSTasaIVA1 : 0.00M,
                            0,
                            "",
                            0.00M,
                            0,
                            0.00M,
                            0.00M,
                            "",
                            0.00M,
                            "",
                            0,
                            0.00M,
                            0.00M,
                            0,
                            0);
                    }

                    // The IMPUTAR line always gets the rate, whatever FCT_IVA holds. ProcesarFila
                    // sets IMPUTAR to 0, so this line appears only when a caller has changed that
                    // column.
                    if (impImputar != 0.00M)
                    {
                        objBEComproComEncOld.AddArt(
                            ctaIngGravados,
                            1.00M,
                            impImputar,
                            PSTasaIVA1,
                            0,
                            "",
                            0.00M,
                            0,
                            0.00M,
                            0.00M,
                            "",
                            0.00M,
                            "",
                            0,
                            0.00M,
                            0.00M,
                            0,
                            0);
                    }

                     if (nograb != 0.00M)
                     {
                         objBEComproComEncOld.AddArt(
                             codArtRecargoconFD,
                             1.00M,
                             nograb,
                             0.00M,
                             0,
                             "",
                             0.00M,
                             0,
                             0.00M,
                             0.00M,
                             "",
                             0.00M,
                             "",
                             0,
                             0.00M,
                             0.00M,
                             0,
                             0);
                     }

                    if (impOtTrib != 0.00M)
                    {
                        objBEComproComEncOld.AddArt(
                            ctaPercepConv,
                            1.00M,
                            impOtTrib,
                            0.00M,
                            0,
                            "",
                            0.00M,
                            0,
                            0.00M,
                            0.00M,
                            "",
                            0.00M,
                            "",
                            0,
                            0.00M,
                            0.00M,
                            0,
                            0);
                    }

                    if (dicPercepciones != null)
                    {
                        // The outer key is the receipt number as text without padding, e.g. Numero
                        // 123 looks up "123", not "00000123". Each inner key is passed as the
                        // eleventh AddArt argument, and its value must be a dictionary holding
                        // COD_ART and MONTO; any other value is skipped.
                        if (dicPercepciones.ContainsKey(objBEComproComEncOld.Numero.ToString()))
                        {
                            foreach (KeyValuePair<string, object> kvp in dicPercepciones[objBEComproComEncOld.Numero.ToString()])
                            {
                                string claveArt = kvp.Key;
                                Dictionary<string, object> artInfo = kvp.Value as Dictionary<string, object>;

                                if (artInfo != null)
                                {
                                    string codArt = artInfo.ContainsKey("COD_ART") ? artInfo["COD_ART"].ToString() : string.Empty;
                                    // A missing MONTO counts as 0 and a missing COD_ART as empty.
                                    // Only a positive amount adds a line, on the MEMO1_ account.
                                    decimal impMonto = artInfo.ContainsKey("MONTO") ? Convert.ToDecimal(artInfo["MONTO"]) : 0m;

                                    // Agregar artículo si el monto es mayor a 0
                                    if (impMonto > 0m)
                                    {
                                        objBEComproComEncOld.AddArt(
                                            ctaPercepIva,
                                            1.00M,
                                            impMonto,
                                            0.00M,
                                            0,
                                            codArt,
                                            0.00M,
                                            0,
                                            0.00M,
                                            0.00M,
                                            claveArt,
                                            0.00M,
                                            "",
                                            0,
                                            0.00M,
                                            0.00M,
                                            0,
                                            0);
                                    }
                                }
                            }
                        }
                    }
                    // Grabar el comprobante y manejar posibles errores
                    string strError = "";
                    // Grabar returns the entry number; 0 is taken as failure, with strError
                    // holding the reason.
                    int nroAsiento = objBEComproComEncOld.Grabar(ref strError);

                    if (nroAsiento == 0)
                    {
                        // Si hubo un error al grabar, guardar el mensaje de error
                        row["LEIDO"] = "x " + strError;
                    }
                    else
                    {
                        // Si el comprobante se grabó correctamente, guardar el número de asiento
                        row["LEIDO"] = "Error al grabar: " + nroAsiento.ToString();
                    }
                }

                return dtComprobantesACargar;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Copies each row into the table returned by DtRetDet(); ImportRow keeps both the values
        /// and the row state, and an empty table adds nothing.
        /// </summary>
        void AddRetDet(DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow item in dt.Rows)
                {
                    DtRetDet().ImportRow(item);
                }
            }
        }

        // Funciones para el manejo de las Tasas en Otras Divisas
        private void AplicarTasa()
        {
            // Mutiplica los importes en base a la división en que fué hecha la operación
            // Como en la cotización de venta el global es en dólares, lo multiplicamos
            // Los comprobantes llegan con importes en dólares a Pesos, el comprobante queda con importes en divisas
            if (EsVentas || EsCompras)
            {
                // This runs only for sales or purchases. TOTAL_ is recomputed from the amounts
                // before they are scaled and is rounded to 2 places; the other amounts are rounded
                // to 4. Example: NETO1_ 100, IVA1_ 21 and TASA_ 1000 give TOTAL_ 121000 and NETO1_
                // 100000. DESCUE_, IMPINT_, DEDNET_ and DEDNE2_ are scaled but are not part of
                // TOTAL_.
                Cab.TOTAL_ = Math.Round((Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_
                             + Cab.IVA1_ + Cab.IVA2_ + Cab.RETIVA_ + Cab.RETDGR_ + Cab.RETGAN_) * Cab.TASA_, 2);
                Cab.NETO1_ = Math.Round(Cab.NETO1_ * Cab.TASA_, 4);
                Cab.NETO2_ = Math.Round(Cab.NETO2_ * Cab.TASA_, 4);
                Cab.NOGRAB_ = Math.Round(Cab.NOGRAB_ * Cab.TASA_, 4);
                Cab.IVA1_ = Math.Round(Cab.IVA1_ * Cab.TASA_, 4);
                Cab.IVA2_ = Math.Round(Cab.IVA2_ * Cab.TASA_, 4);
                Cab.DESCUE_ = Math.Round(Cab.DESCUE_ * Cab.TASA_, 4);
                Cab.IMPINT_ = Math.Round(Cab.IMPINT_ * Cab.TASA_, 4);
                Cab.RETDGR_ = Math.Round(Cab.RETDGR_ * Cab.TASA_, 4);
                Cab.RETGAN_ = Math.Round(Cab.RETGAN_ * Cab.TASA_, 4);
                Cab.RETIVA_ = Math.Round(Cab.RETIVA_ * Cab.TASA_, 4);
                Cab.DEDNET_ = Math.Round(Cab.DEDNET_ * Cab.TASA_, 4);
                Cab.DEDNE2_ = Math.Round(Cab.DEDNE2_ * Cab.TASA_, 4);
            }
        }

        /// <summary>
        /// The reverse of AplicarTasa, skipped when TASA_ is 0 so that no division by zero occurs.
        /// Rounding to 4 places can leave a small difference, e.g. 100 / 3 gives 33.3333.
        /// </summary>
        private void DesAplicoTasa()
        {
            // Divide los importes en base a la división en que fué hecha la operación
            if (Cab.TASA_ != 0)
                if (EsVentas || EsCompras)
                {
                    // Como en la cotización de venta el global es en dólares, lo multiplicamos en lugar de número/número
                    // Los comprobantes llegan con importes en dólares a Pesos, el comprobante queda con importes en divisas
                    //  250 * 1000 = 250.000 USD * 1000
                    // 250.000 / 1000 = 250 USD
                    Cab.TOTAL_ = Math.Round((Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_
                                    + Cab.IVA1_ + Cab.IVA2_ + Cab.RETIVA_ + Cab.RETDGR_ + Cab.RETGAN_) / Cab.TASA_, 2);
                    Cab.NETO1_ = Math.Round(Cab.NETO1_ / Cab.TASA_, 4);
                    Cab.NETO2_ = Math.Round(Cab.NETO2_ / Cab.TASA_, 4);
                    Cab.NOGRAB_ = Math.Round(Cab.NOGRAB_ / Cab.TASA_, 4);
                    Cab.IVA1_ = Math.Round(Cab.IVA1_ / Cab.TASA_, 4);
                    Cab.IVA2_ = Math.Round(Cab.IVA2_ / Cab.TASA_, 4);
                    Cab.DESCUE_ = Math.Round(Cab.DESCUE_ / Cab.TASA_, 4);
                    Cab.IMPINT_ = Math.Round(Cab.IMPINT_ / Cab.TASA_, 4);
                    Cab.RETDGR_ = Math.Round(Cab.RETDGR_ / Cab.TASA_, 4);
                    Cab.RETGAN_ = Math.Round(Cab.RETGAN_ / Cab.TASA_, 4);
                    Cab.RETIVA_ = Math.Round(Cab.RETIVA_ / Cab.TASA_, 4);
                    Cab.DEDNET_ = Math.Round(Cab.DEDNET_ / Cab.TASA_, 4);
                    Cab.DEDNE2_ = Math.Round(Cab.DEDNE2_ / Cab.TASA_, 4);
                }
        }
        /// <summary>
        /// Creates and saves a companion sales receipt for DEDTOT_ when the article and receipt
        /// codes are set. NoAtomico makes it save inside the caller's transaction, and CONTRA_
        /// points it at this receipt's entry. GetProximoNro runs after PtoVta and Letra are fixed
        /// at 1 and "A", and before Grabar. The amount is DEDTOT_ less PorcenSobreFac percent, e.g.
        /// 1000 at 20 gives 800.
        /// </summary>
        private void GrabarSobreFacturacion()
        {
            // Para grabar sobrefacturación
            if (!string.IsNullOrEmpty(CodArtSobreFac) && EsVentas && !string.IsNullOrEmpty(CodCOMSobreFac) && Cab.DEDTOT_ != 0)
            {
                BEComproCon objSobreFacCli = new BEComproCon(EN)
                    { NoAtomico = true, Codigo = CodCOMSobreFac, NroCtaCte = NroCtaCte };
                objSobreFacCli.Cab.FORPAG_ = 2;
                objSobreFacCli.Cab.FECHA_ = Cab.FECHA_;
                objSobreFacCli.Cab.OBSERV_ = "Sobre FC " + NroComMostrar;
                objSobreFacCli.Cab.CONTRA_ = Cab.ASIENT_;
                objSobreFacCli.Cab.MONEDA_ = Cab.MONEDA_;
                objSobreFacCli.Cab.TASA_ = Cab.TASA_;
                objSobreFacCli.TurnoCaja = TurnoCaja;
                objSobreFacCli.PtoVta = 1;
                objSobreFacCli.Letra = "A";
                objSobreFacCli.GetProximoNro();
                objSobreFacCli.AddArt(CodArtSobreFac, 1, Cab.DEDTOT_ * (1- PorcenSobreFac/100), 0, 0,
                    "", 0.00m, 0, 0.00m, 0.00m, "",
                    0.00m, "", 0, 0.00m, 0.00m, 0, 0);
                objSobreFacCli.Grabar();
            }
        }

        /// <summary>
        /// Forwards a fiscal error code and text to HayEvento; with no subscriber nothing happens.
        /// </summary>
        private void HayErrorFiscal(string cod, string descri)
        {
            HayEvento?.Invoke(cod, descri);
        }

        public DataTable ObtenerRemitosLiq()
        {
            // Obtener los remitos de la preliquidación de la tarjeta
            string strSql = "ObtenerRemitosDeLaLiq";
            // Uses the current header's entry number; the name ObtenerRemitosDeLaLiq is passed as
            // the query text, with ASIENT_ as its parameter.
            EN.DB.AddParameter("ASIENT_", Cab.ASIENT_);
            return EN.Query(strSql);
        }

    }
}
