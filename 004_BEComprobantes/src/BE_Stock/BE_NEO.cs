/*
 * Exchanges order and adjustment data with a warehouse robot through files in a shared folder, and
 * compares stock through a SQL query on the robot's table RELOT00. HayRobotNEO loads the location,
 * adjustment voucher type, folder prefix and connection string into public fields that every other
 * method reads; until it succeeds they keep their defaults (location 0, empty connection string).
 * EnviarPedido and EnviarAjuste write a headerless CSV file named after the id plus ".upd".
 * Proceso_Respuesta_NEO then waits for the ".out" file with the same stem and writes prepared or
 * adjusted quantities back to the order lines in a transaction. GetStockNEO feeds the methods that
 * build robot-minus-local adjustment lines, and UpdateAllStock posts them; StateChange carries
 * progress and error text throughout.
 */
using Comunes;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BE_Stock
{
    public class BE_NEO
    {
        // La solucion se basa en el componente Desktop de NEO llamado AutoStore que funciona como un proceso para recibir el requerimiento y armar los bines
        // entonces 
        // 1) cuando lo cargan en Sabio ya no manejamos ejecuciones de pedidos en forma manual porque el robot lo procesara
        // 2) cuando lo procesa el robot le tenemos que regrabar los faltantes con su precio real (mientras esten con la opcion Preparando)
        // ya no consumimos el StoredProcedure ya que hay que tratarlo de tres formas distintas pero hay que limitarlo a la Ubicacion 
        //  a) El pedido solo lleva item que estan en la ubicacion 
        //  b) El pedido lleva item que estan en la ubicacion y otros que no estan en la ubicacion
        //  c) El pedido solo lleva items que no estan participan del robot (los llama al cliente que se fija donde estan fisicamente los productos)
        public SylaVel.Entorno EN;
        /// <summary>
        /// Location number used by every filter in this class (UBIC, ubicacion, Ubicacion); set by
        /// HayRobotNEO from NUMER2_.
        /// </summary>
        public int Ubicacion;
        /// <summary>
        /// Set from NUMER1_; read only by UpdateAllStock, which passes it to AjustarStkPosicion.
        /// </summary>
        public int UbicacionCompra;
        /// <summary>
        /// Voucher type passed to AjustarStkPosicion; set from TEXTO1_.
        /// </summary>
        public string ComproAJU;
        /// <summary>
        /// Folder prefix that is concatenated directly with the file name, so it has to end with a
        /// path separator. HayRobotNEO replaces it with TEXTO2_, or with this same default when
        /// TEXTO2_ is empty.
        /// </summary>
        public string UnidadBase = @"\\192.168.0.29\robot_neo\robot_neo_windows_vgl_v4_AS_Desktop-V5_wrh_r8\upload\";
        /// <summary>
        /// Connection string used only by GetStockNEO; empty until HayRobotNEO copies MEMO1_ into
        /// it.
        /// </summary>
        public string SQLConnString = string.Empty;
        /// <summary>
        /// Created in the constructor on the same EN; only Proceso_Respuesta_NEO uses it.
        /// </summary>
        BEStock StockHelper;

        public delegate void StateChangeEventHandler(string msg);
        /// <summary>
        /// Raised with progress messages and exception text; the null-conditional calls skip it
        /// when nothing is subscribed.
        /// </summary>
        public event StateChangeEventHandler StateChange;

        public BE_NEO(SylaVel.Entorno valEN)
        {
            EN = valEN;
            StockHelper = new BEStock(EN);
        }

        /// <summary>
        /// Returns true only when EN.PH.Setear("BESTOCK_R1") and BOOLE1_ are both true, and in that
        /// case it also reloads five configuration fields. A false result leaves every field
        /// unchanged, so calling this getter has side effects.
        /// </summary>
        public bool HayRobotNEO
        {
            get
            {
                if (EN.PH.Setear("BESTOCK_R1"))
                {

                    if (EN.PH.BOOLE1_)
                    {
                        ComproAJU = EN.PH.TEXTO1_;
                        UnidadBase = EN.PH.TEXTO2_;
                        // An empty TEXTO2_ restores the default prefix, so the file methods never
                        // build a bare file name.
                        if (UnidadBase == string.Empty)
                        {
                            UnidadBase = @"\\192.168.0.29\robot_neo\robot_neo_windows_vgl_v4_AS_Desktop-V5_wrh_r8\upload\";
                        }
                        UbicacionCompra = FuncionesComunes.NNInt32(EN.PH.NUMER1_);
                        Ubicacion = FuncionesComunes.NNInt32(EN.PH.NUMER2_);
                        SQLConnString = EN.PH.MEMO1_;
                        return true;
                    }
                }
                return false;
            }
        }

        public async Task<DataTable> GetStockNEO(string ID = "")
        {
            // DISTINCT removes duplicate product/stock rows. The WHERE clause keeps rows with a
            // product code, a non-empty EXUNRC, EXBO and EXU equal to 0, and EXCD not 0.
            string Query = @"SELECT DISTINCT EXPROD,EXUNRC,EXCD ";
            // A non-empty ID only adds a constant ID column and does not filter rows, so the
            // result holds every product either way.
            if (ID != string.Empty)
            {
                // Single quotes are doubled so the ID stays one SQL string literal.
                Query += ",'" + ID.Replace("'", "''") + "' AS ID";
            }
            Query += @" FROM RELOT00 WHERE EXUNRC<>'' AND EXBO=0 AND EXU=0 AND  EXPROD IS NOT NULL AND EXPROD<>'' AND EXCD<>0";
            return await BE_Comprobantes.SQLServerHelper.ExecuteSqlCommandAsync(Query, SQLConnString);
        }

        /// <summary>
        /// Returns 0 when the query gives no rows for the product. Only the first row of the product is read.
        /// </summary>
        public async Task<int> GetStockNEOForID(string ID)
        {
            DataTable dt = await GetStockNEO(ID);
            // Matching on EXPROD happens here, on the client, because the query returns all
            // products. Example: ID "A1" with rows (A1, EXCD 5) and (B2, EXCD 3) returns 5.
            DataRow fila = dt.AsEnumerable().FirstOrDefault(r => FuncionesComunes.NNString(r["EXPROD"]) == ID);
            if (fila != null)
            {
                return FuncionesComunes.NNInt32(fila["EXCD"]);
            }
            return 0;
        }

        /// <summary>
        /// Expects rows with columns ubicacion, Codint and stock. It keeps the rows at Ubicacion,
        /// groups them by Codint, and adds robot stock minus local stock for each code where the
        /// two differ. Example: robot 8, local 10 gives CANTID_ -2. On an exception it logs and
        /// returns the lines built so far.
        /// </summary>
        public List<DET_MOV_ARTICULOS> GetListaDeAjusteStockDelPedido(DataTable dtReglas)
        {
            List<DET_MOV_ARTICULOS> ret = new List<DET_MOV_ARTICULOS>();
            try
            {
                var faultyRows = dtReglas.AsEnumerable()
                        .Where(row => FuncionesComunes.NNInt32(row["ubicacion"]) == Ubicacion)
                        .GroupBy(row => row.Field<string>("Codint"));
                if (faultyRows.Count() > 0)
                {
                    foreach (var mydr in faultyRows)
                    {
                        string Codint = mydr.Key;
                        // Result waits synchronously on the async query, and each group runs the
                        // full robot stock query again.
                        int StockNeo = GetStockNEOForID(Codint).Result;
                        // Only the first row of each group supplies the local stock.
                        int StockSabio = FuncionesComunes.NNInt32(mydr.First()["stock"]);
                        if (StockNeo != StockSabio)
                        {
                            ret.Add(new DET_MOV_ARTICULOS(EN) { ARTICU_ = mydr.Key, CANTID_ = StockNeo - StockSabio });
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Error en GetListaDeAjusteStockDelPedido");
            }
            return ret;
        }
        
        /// <summary>
        /// Adds one line for each order line at this location with AJUSTE above 0, using the
        /// negated FALTA as the quantity (FALTA 3 gives -3). Returns an empty list when nothing
        /// matches.
        /// </summary>
        public List<DET_MOV_ARTICULOS> GetListaDeAjustePorFaltante(int idPedido)
        {
            List<DET_MOV_ARTICULOS> ret = new List<DET_MOV_ARTICULOS>();
            DETMOVNOCONART MyDet = new DETMOVNOCONART(EN);
            MyDet.Consultar(MyDet.dt, "NROINT=" + idPedido.ToString() + " AND UBIC=" + Ubicacion.ToString() + " AND AJUSTE>0");
            if (MyDet.dt != null && MyDet.dt.Rows.Count > 0)
            {
                foreach (DataRow rowDetail in MyDet.dt.Rows)
                {
                    ret.Add(new DET_MOV_ARTICULOS(EN) {ARTICU_= FuncionesComunes.NNString(rowDetail["Codint"]), CANTID_ = -1 * FuncionesComunes.NNDecimal( rowDetail["FALTA"]) });
                }
            }
            return ret;
        }

        /// <summary>
        /// Compares robot stock with local stock at Ubicacion and posts every difference as one
        /// adjustment voucher. Returns the number of matched products whose quantities differed, or
        /// -1 on any exception. Products zeroed by the second loop are not counted.
        /// </summary>
        public async Task<int> UpdateAllStock()
        {
            int Can = 0;
            try
            {
                DataTable dtStockNEO = await GetStockNEO();
                BEStock stock = new BEStock(EN);
                Dictionary<string, object> filtro = new Dictionary<string, object>
                {
                            { "Ubicacion", Ubicacion }
                };
                int LimiteSQl = 100;
                // Passes 0 and LimiteSQl with the location filter; only the products returned here
                // take part in the comparison.
                List<Comunes.Models.Stock.Producto> Stock = ( await stock.ConsultarElementosAsync(filtro, 0, LimiteSQl) ).ToList();
                List<DET_MOV_ARTICULOS> detAjustes = new List<DET_MOV_ARTICULOS>();
                foreach (DataRow row in dtStockNEO.Rows)
                {
                    int StockNeo = FuncionesComunes.NNInt32(row["EXCD"]);
                    string codiNEO= FuncionesComunes.NNString(row["EXPROD"]);

                    // A robot row is matched to a local product when EXPROD equals CODART; robot
                    // rows without a match are ignored.
                    Comunes.Models.Stock.Producto miProducto = Stock.FirstOrDefault(x => x.CODART == codiNEO);
                    if (miProducto != null) 
                    {
                        stock.Article.CODIGO_ = miProducto.CODART;
                        // Products that fail Validar are neither adjusted nor removed from the
                        // list. They therefore reach the loop below and are zeroed when STKFIS is
                        // not 0.
                        if (stock.Article.Validar())
                        {
                            int StockSabio = FuncionesComunes.NNInt32(miProducto.STKFIS);
                            if (StockNeo != StockSabio)
                            {
                                {
                                    Can += 1;
                                    detAjustes.Add(new DET_MOV_ARTICULOS(EN) { ARTICU_ = miProducto.CODART, CANTID_ = StockNeo - StockSabio });
                                }
                            }
                            // Removing the product marks it as seen, so the list ends up holding
                            // only local products the robot did not report.
                            Stock.Remove(miProducto);
                        }
                    }

                }
                // Those unreported products lose their whole stock: STKFIS 4 produces CANTID_ -4.
                foreach (Comunes.Models.Stock.Producto miProd in Stock.Where(x => x.STKFIS != 0))
                {
                    detAjustes.Add(new DET_MOV_ARTICULOS(EN) { ARTICU_ = miProd.CODART, CANTID_ = -1 * FuncionesComunes.NNInt32(miProd.STKFIS) });
                }

                if (detAjustes.Count > 0)
                {
                    BE_Comprobantes.BEComproStock myStock = new BE_Comprobantes.BEComproStock(EN);
                    // All differences go into a single voucher with the fixed note text.
                    myStock.AjustarStkPosicion(ComproAJU, Ubicacion, detAjustes, UbicacionCompra, "Realizado por NEO ");
                }
            }
            catch (System.Exception)
            {
                Can = -1;
            }
            return Can;
        }

        /// <summary>
        /// Writes one comma-separated line per Producto with no header and invariant culture;
        /// StreamWriter creates or overwrites the file.
        /// </summary>
        private void CrearArchivoCSV(string rutaArchivo, List<Producto> productos)
        {
            // Configurar el CsvHelper para no manejar encabezados
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ",",
                HasHeaderRecord = false // No usar encabezado
            };

            using (var writer = new StreamWriter(rutaArchivo))
            using (var csv = new CsvWriter(writer, config, leaveOpen: false))
            {
                // Escribir los registros sin encabezados
                csv.WriteRecords(productos);
            }
        }

        /// <summary>
        /// With no header, CsvHelper maps fields by position, so the response columns have to
        /// follow ProductoRespuesta's property order, with Faltante fifth.
        /// </summary>
        private List<ProductoRespuesta> LeerArchivoCSV(string rutaArchivo)
        {
            // Configurar el CsvHelper para no manejar encabezados
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ",",
                HasHeaderRecord = false // No usar encabezado
            };

            using (var reader = new StreamReader(rutaArchivo))
            using (var csv = new CsvReader(reader, config, leaveOpen: false))
            {
                // GetRecords is lazy; ToList reads every record before the reader is disposed.
                return csv.GetRecords<ProductoRespuesta>().ToList();
            }
        }

        /// <summary>
        /// Throws when the order header fails Validar. Returns false without touching anything when
        /// no line at this location has ROBOT&gt;0, or when the location fails Validar or is not
        /// ROBOT_. Otherwise, in one transaction, it marks the lines, writes the .upd file and
        /// logs. It returns true only if all of that completes; on failure it rolls back, reports
        /// through StateChange and returns false.
        /// </summary>
        public bool EnviarPedido(int idPedido, short EstadoEnPreparacion)
        {
            bool ret = false;
            MOVNOCONTABLES mmov = new MOVNOCONTABLES(EN);
            mmov.NUMINT_ = idPedido;
            if (!mmov.Validar())
            {
                throw new System.Exception("Error leer el pedido");
            }
            DETMOVNOCONART ddet = new DETMOVNOCONART(EN);
            ddet.Consultar(ddet.dt, "NROINT=" + idPedido.ToString() + " AND UBIC=" + Ubicacion.ToString() + " AND ROBOT>0");
            string gdetalle = string.Empty;
            string gmensaje = string.Empty;
            if (ddet.dt != null && ddet.dt.Rows.Count > 0)
            {
                // This check runs before any transaction starts and throws to the caller, so
                // nothing needs rolling back.
                if (mmov.ESTADO_ != EstadoEnPreparacion)
                {
                    throw new System.Exception("El pedido se modifico, para enviar al Robot el pedido debe estar en Estado de Edicion Parcial");
                }
                UBICACIONES_ART myUbicacion = new UBICACIONES_ART(EN);
                myUbicacion.NUMERO_ = Ubicacion;
                if (myUbicacion.Validar() && myUbicacion.ROBOT_)
                {
                    try
                    {
                        EN.InicioTransaccion();
                        StateChange?.Invoke("Enviando Pedidos al Robot. Por favor aguarde");
                        // The id is padded to ten digits, so 42 gives 0000000042.upd;
                        // Proceso_Respuesta_NEO waits for the .out file with the same stem.
                        string fileName = UnidadBase + idPedido.ToString("0000000000") + ".upd";
                        List<Producto> productos = new List<Producto>();
                        // The timestamp comes from EN.FechaServer and is shared by every line of
                        // the file.
                        DateTime ServFecha = EN.FechaServer();
                        string Fechahora = ServFecha.ToString("yyyy-MM-dd HH:mm:ss");
                        int Renglones = 0;
                        string ProdYCant = string.Empty;
                        foreach (DataRow drbar in ddet.dt.Rows)
                        {
                            // SetProperty loads the row into ddet so that the properties read
                            // below belong to this line.
                            ddet.SetProperty(drbar);

                            string Codigo = ddet.CODART_;
                            decimal PREPARdec = ddet.PREPAR_;
                            // Invariant culture always writes a dot as decimal separator, for
                            // example 2.5 and never 2,5.
                            string Cantidad = PREPARdec.ToString(CultureInfo.InvariantCulture);
                            // Each robot line is set to state 2 and saved before the file is
                            // written; a failure afterwards reaches RollbackTransaccion in the
                            // catch.
                            ddet.ESTADO_ = 2;
                            ddet.Modificar();

                            productos.Add(new Producto
                            {
                                FechaHora = Fechahora,
                                NumeroPedido = idPedido.ToString("0000000000"),
                                Codigo = Codigo,
                                Cantidad = Cantidad
                            });
                            Renglones += 1;
                            ProdYCant += Cantidad + " x " + Codigo + " " + ddet.DESCRI_ + "\n";
                        }
                        // Requerying replaces ddet.dt, which was already fully read. Lines with
                        // AJUSTE>0 go into the same file with their AJUSTE_ quantity; the "+"
                        // prefix appears only in the log text.
                        ddet.Consultar(ddet.dt, "NROINT=" + idPedido.ToString() + " AND UBIC=" + Ubicacion.ToString() + " AND AJUSTE>0");
                        if (ddet.dt != null && ddet.dt.Rows.Count > 0)
                        {
                            foreach (DataRow drbar in ddet.dt.Rows)
                            {
                                ddet.SetProperty(drbar);

                                string Codigo = ddet.CODART_;
                                decimal AJUSTEdec = ddet.AJUSTE_;
                                string Cantidad = AJUSTEdec.ToString(CultureInfo.InvariantCulture);
                                productos.Add(new Producto
                                {
                                    FechaHora = Fechahora,
                                    NumeroPedido = idPedido.ToString("0000000000"),
                                    Codigo = Codigo,
                                    Cantidad = Cantidad
                                });
                                Renglones += 1;
                                ProdYCant += "+" + Cantidad + " x " + Codigo + " " + ddet.DESCRI_ + "\n";
                            }
                        }

                        CrearArchivoCSV(fileName, productos);
                        StateChange?.Invoke("Archivo .upd creado");

                        MyLogger.logger.Information("Lista de los productos a solicitar {Fecha} {idPedido} {@ProductoLista}", Fechahora, idPedido, productos);

                        EN.GrabarLog("NOCONT", "Se envio al Robot la Operacion " + mmov.COMPRO_ + mmov.NROCOM_ + "\n" + ProdYCant, idPedido, string.Empty);
                        EN.FinTransaccion();
                        ret = true;
                    }
                    catch (System.Exception ex)
                    {
                        EN.GrabarLog("NOCONT", "No se pudo enviar la Operacion " + mmov.COMPRO_ + mmov.NROCOM_ + "\n", idPedido, string.Empty);
                        MyLogger.logger.Error("{idPedido} - {@Exception}" + gmensaje + "\n" + gdetalle + "\n", idPedido, ex);
                        EN.RollbackTransaccion();
                        StateChange?.Invoke(gmensaje + "\n" + gdetalle + "\n" + ex.Message);
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Follows the same steps as EnviarPedido for a stock adjustment voucher. It sends only
        /// lines at this location with negative CANTID, has no state check, and does not modify
        /// lines.
        /// </summary>
        public bool EnviarAjuste(int idAjuste)
        {
            bool ret = false;
            MOV_ARTICULOS mmov = new MOV_ARTICULOS(EN);
            mmov.NROINT_ = idAjuste;
            if (!mmov.Validar())
            {
                throw new System.Exception("Error leer Ajuste");
            }
            DET_MOV_ARTICULOS ddet = new DET_MOV_ARTICULOS(EN);
            ddet.Consultar(ddet.dt, "NROINT=" + idAjuste.ToString() + " AND UBIC=" + Ubicacion.ToString() + " AND CANTID<0");
            string gdetalle = string.Empty;
            string gmensaje = string.Empty;
            if (ddet.dt != null && ddet.dt.Rows.Count > 0)
            {
                UBICACIONES_ART myUbicacion = new UBICACIONES_ART(EN);
                myUbicacion.NUMERO_ = Ubicacion;
                if (myUbicacion.Validar() && myUbicacion.ROBOT_)
                {
                    try
                    {
                        EN.InicioTransaccion();
                        StateChange?.Invoke("Enviando Pedidos al Robot. Por favor aguarde");
                        string fileName = UnidadBase + idAjuste.ToString("0000000000") + ".upd";
                        List<Producto> productos = new List<Producto>();
                        DateTime ServFecha = EN.FechaServer();
                        string Fechahora = ServFecha.ToString("yyyy-MM-dd HH:mm:ss");
                        int Renglones = 0;
                        string ProdYCant = string.Empty;
                        foreach (DataRow drbar in ddet.dt.Rows)
                        {
                            ddet.SetProperty(drbar);

                            string Codigo = ddet.ARTICU_;
                            // The quantity is negated before NNInt32 turns it into text, so
                            // CANTID_ -3 is written as "3".
                            string Cantidad = FuncionesComunes.NNInt32(-1 * ddet.CANTID_).ToString();

                            productos.Add(new Producto
                            {
                                FechaHora = Fechahora,
                                NumeroPedido = idAjuste.ToString("0000000000"),
                                Codigo = Codigo,
                                Cantidad = Cantidad
                            });
                            Renglones += 1;
                            ProdYCant += Cantidad + " x " + Codigo + "\n";
                        }

                        CrearArchivoCSV(fileName, productos);
                        StateChange?.Invoke("Archivo .upd creado");

                        MyLogger.logger.Information("Lista de los productos a solicitar {Fecha} {idPedido} {@ProductoLista}", Fechahora, idAjuste, productos);
                        EN.GrabarLog("NOCONT", "Se envio al Robot la Operacion " + mmov.COMPRO_ + mmov.NROCOM_ + "\n" + ProdYCant, idAjuste, string.Empty);
                        EN.FinTransaccion();
                        ret = true;
                    }
                    catch (System.Exception ex)
                    {
                        EN.GrabarLog("NOCONT", "No se pudo enviar la Operacion " + mmov.COMPRO_ + mmov.NROCOM_ + "\n", idAjuste, string.Empty);
                        MyLogger.logger.Error("{idPedido} - {@Exception}" + gmensaje + "\n" + gdetalle + "\n", idAjuste, ex);
                        EN.RollbackTransaccion();
                        StateChange?.Invoke(gmensaje + "\n" + gdetalle + "\n" + ex.Message);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// One line of the outgoing file; every field is already formatted text.
        /// </summary>
        private class Producto
        {
            public string FechaHora { get; set; }
            public string NumeroPedido { get; set; }
            public string Codigo { get; set; }
            public string Cantidad { get; set; }
        }

        /// <summary>
        /// One line of the response file: the four request fields plus Faltante, all read as text
        /// and parsed in Proceso_Respuesta_NEO.
        /// </summary>
        private class ProductoRespuesta
        {
            public string FechaHora { get; set; }
            public string NumeroPedido { get; set; }
            public string Codigo { get; set; }
            public string Cantidad { get; set; }
            public string Faltante { get; set; }
}

        /// <summary>
        /// Polls up to 20 times, one second apart, and treats the .out file as complete once two
        /// consecutive checks see the same size. If the file exists afterwards, it applies the file
        /// to the order lines in one transaction.
        /// </summary>
        public void Proceso_Respuesta_NEO(int idPedido)
        {
            string waitfileName = UnidadBase + idPedido.ToString("0000000000") + ".out";
            // -1 never equals a real length, so the earliest exit comes on the check after the
            // file first appears. Example: size 100 at i=0 and 100 at i=1 ends the loop at i=1.
            long PreviousSize = -1L;
            for (int i = 0; i < 20; i += 1)
            {
                if (File.Exists(waitfileName))
                {
                    FileInfo fi = new FileInfo(waitfileName);
                    long currentSize = fi.Length;
                    MyLogger.logger.Information("GetFileSize {Size} - {Iteracion}", PreviousSize, i);

                    if (PreviousSize == currentSize)
                    {
                        break;
                    }

                    PreviousSize = currentSize;
                }

                // Simulate a delay between checks
                Thread.Sleep(1000);
            }
            // A file whose size is still changing after 20 checks is processed anyway. If the file
            // never appears, the method returns without any message.
            if (File.Exists(waitfileName))
            {
                // Works on its own Entorno from GetInstance, disposed by using, and every object
                // below is built on it rather than on EN.
                using (SylaVel.Entorno valEN = SylaVel.Entorno.GetInstance(force: false))
                {
                    try
                    {
                        valEN.InicioTransaccion();
                        MOVNOCONTABLES mmovc = new MOVNOCONTABLES(valEN);
                        mmovc.NUMINT_ = idPedido;
                        if (!mmovc.Validar())
                        {
                            throw new System.Exception("Error leer el pedido");
                        }
                        string IDDirecciones = "Respuesta de Neo al pedido " + mmovc.COMPRO_ + "-" + mmovc.NROCOM_;
                        StateChange?.Invoke(IDDirecciones);

                        List<ProductoRespuesta> productos = LeerArchivoCSV(waitfileName);
                        DETMOVNOCONART ddet = new DETMOVNOCONART(valEN);
                        string mensajeDetalle = string.Empty;
                        foreach (ProductoRespuesta p in productos)
                        {
                            // Doubled quotes keep the code a single literal inside the filter
                            // strings.
                            string codigoSeguro = (p.Codigo ?? string.Empty).Replace("'", "''");
                            decimal cantidadRobot;
                            // Invariant culture reads a dot as the decimal point. On failure
                            // TryParse leaves cantidadRobot at 0.
                            bool cantidadValida = decimal.TryParse(p.Cantidad, NumberStyles.Number, CultureInfo.InvariantCulture, out cantidadRobot);
                            if (cantidadValida)
                            {
                                // Looks for the line sent with exactly this quantity in its ROBOT
                                // column.
                                ddet.Consultar(ddet.dt, "NROINT=" + idPedido.ToString() + " AND CODART='" + codigoSeguro + "' AND UBIC=" + Ubicacion.ToString() + " AND ROBOT=" + cantidadRobot.ToString(CultureInfo.InvariantCulture));
                            }
                            // With exactly one match, the prepared quantity is Cantidad minus
                            // Faltante and the line gets state 2. Example: 10 and 3 give PREPAR_
                            // 7.
                            if (cantidadValida && ddet.dt.Rows.Count==1)
                            {

                                // NUMINT from the found row selects the record that Validar then
                                // loads.
                                ddet.NUMINT_ = FuncionesComunes.NNInt32(ddet.dt.Rows[0]["NUMINT"]);
                                if(ddet.Validar())
                                {
                                    decimal Digitado = cantidadRobot - FuncionesComunes.NNDecimal(p.Faltante);
                                    ddet.PREPAR_ = Digitado;
                                    ddet.ESTADO_ = 2;
                                    ddet.Modificar();
                                    mensajeDetalle += ddet.PREPAR_.ToString() + " x " + ddet.CODART_ + " " + ddet.DESCRI_ + "\n";
                                }
                            }
                            else
                            {
                                // Runs for an unparsable quantity or when zero or several lines
                                // matched ROBOT. A single line found by code and location takes
                                // the same difference into AJUSTE_; if parsing failed, Cantidad
                                // counts as 0, so Faltante 2 gives -2. Products that still do not
                                // match are skipped.
                                ddet.Consultar(ddet.dt, "NROINT=" + idPedido.ToString() + " AND CODART='" + codigoSeguro + "' AND UBIC=" + Ubicacion.ToString());
                                if (ddet.dt.Rows.Count == 1)
                                {

                                    ddet.NUMINT_ = FuncionesComunes.NNInt32(ddet.dt.Rows[0]["NUMINT"]);
                                    if (ddet.Validar())
                                    {
                                        decimal Digitado = cantidadRobot - FuncionesComunes.NNDecimal(p.Faltante);
                                        ddet.AJUSTE_ = Digitado;
                                        ddet.Modificar();
                                        mensajeDetalle += "+" +ddet.AJUSTE_.ToString() + " x " + ddet.CODART_ + " " + ddet.DESCRI_ + "\n";
                                    }
                                }
                            }

                        }
                        // Runs after every line is updated, receiving header and detail by ref,
                        // and commits together with them.
                        StockHelper.VerificaSiPasaAYaPreparado(ref mmovc, ref ddet);

                        MyLogger.logger.Information("Lista de los productos que resiven al Robot {Fecha} {idPedido}", waitfileName, idPedido);

                        valEN.GrabarLog("NOCONT", "Respuesta de Neo al pedido " + mmovc.COMPRO_ + mmovc.NROCOM_ + "\n" + mensajeDetalle, idPedido, string.Empty);
                        valEN.FinTransaccion();
                    }
                    catch (System.Exception ex)
                    {
                        // Any failure, including a header that fails Validar, undoes every line
                        // change and only reports ex.Message.
                        valEN.RollbackTransaccion();
                        MyLogger.logger.Error("Lista de productos con error en Neo {Fecha} {idPedido} {@Exception}", waitfileName, idPedido, ex);
                        StateChange?.Invoke(ex.Message);
                    }
                }
            }
        }
    }
}
