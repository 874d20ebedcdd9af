/*
 * Connects the business layer to a ROWA storage robot through the CareFusion storage-system
 * library and keeps the robot and the stock tables in step. The constructor reads the robot
 * settings through HayRobotROWA. Conectar must succeed before the robot's pack-input requests
 * reach StorageSystem_PackInputRequested, which books the received packs as a stock adjustment.
 * Orders and adjustments go out as output processes through EnviarPedido and EnviarAjuste; for
 * orders, Output_Finished later marks the detail rows according to the final process state.
 * UpdateAllStock and GetListaDeAjusteStockDelPedido compare robot quantities with system stock and
 * build adjustment lines from the differences.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using CareFusion.Lib;
using CareFusion.Lib.StorageSystem;
using CareFusion.Lib.StorageSystem.Output;
using CareFusion.Lib.StorageSystem.State;
using CareFusion.Lib.StorageSystem.Stock;
using CareFusion.Lib.StorageSystem.Input;
using SylaVel;
using Comunes;
using Serilog;
using Comunes.Models.Stock;

namespace BE_Stock
{

    /// <summary>
    /// Owns the Entorno passed to its constructor: Dispose disposes EN along with the robot
    /// connection.
    /// </summary>
    public class BE_ROWA : IDisposable
    {
        public delegate void StateChangeEventHandler(string msg);
        /// <summary>
        /// Raised with text for subscribers: robot component states, connection errors, REMCAR_
        /// updates and order status; every raise uses ?. so having no subscribers is fine.
        /// </summary>
        public event StateChangeEventHandler StateChange;
        /// <summary>
        /// IP, Puerto, ComproAJU, Ubicacion, UbicacionCompra, SinIngreso and MaxPort are filled
        /// from the ROBOT.ROWA setting each time HayRobotROWA is read and returns true; they keep
        /// their defaults when it returns false.
        /// </summary>
        public string IP = "";
        public Entorno EN;

        public int Puerto;
        public int Ubicacion;
        public int UbicacionCompra;
        public string ComproAJU;
        public bool SinIngreso;
        public int MaxPort;
        public string Estado;

        RowaStorageSystem StorageSystem;
        BEStock StockHelper;
        /// <summary>
        /// Last output port handed out by PuertoSalida; starting at 0 makes the first read yield 2
        /// for any MaxPort.
        /// </summary>
        int Salida_ = 0;

        public BE_ROWA(Entorno valEN)
        {
            this.EN = valEN;
            this.StockHelper = new BEStock(this.EN);
            // StorageSystem is created and its state event wired only when the robot setting is
            // enabled; otherwise it stays null, which Dispose checks for.
            if (HayRobotROWA)
            {
                this.StorageSystem = new RowaStorageSystem(100, 15000);
                this.StorageSystem.StateChanged += StorageSystem_StateChanged;
            }
        }

        /// <summary>
        /// Reading this property has side effects: when the ROBOT.ROWA parameter exists and its
        /// first flag is set, it copies connection data, locations, the adjustment voucher code,
        /// the input switch and the port limit into the public fields before returning true.
        /// </summary>
        public bool HayRobotROWA
        {
            get
            {
                if (EN.PH.Setear("ROBOT.ROWA"))
                {
                    if (EN.PH.BOOLE1_)
                    {
                        IP = EN.PH.TEXTO1_;
                        ComproAJU = EN.PH.TEXTO2_;
                        Puerto = EN.PH.NUMER1_.NNInt32();
                        Ubicacion = EN.PH.NUMER2_.NNInt32();
                        UbicacionCompra = EN.PH.MEMO2_.NNInt32();
                        SinIngreso = EN.PH.BOOLE2_.NNBoolean();
                        MaxPort = EN.PH.CONFIG_.NNInt32();
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Forwards each component-state change from the library as text through StateChange.
        /// </summary>
        private void StorageSystem_StateChanged(IStorageSystem sender, CareFusion.Lib.StorageSystem.State.ComponentState state)
        {
            StateChange?.Invoke(state.ToString());
        }

        /// <summary>
        /// Runs when the robot asks whether scanned packs may be stored. It works through its own
        /// Entorno instance instead of EN, so database work from this callback is kept apart from
        /// the caller's. Nothing is answered when SinIngreso is set.
        /// </summary>
        private void StorageSystem_PackInputRequested(IStorageSystem sender, CareFusion.Lib.StorageSystem.Input.IInputRequest request)
        {
            if (SinIngreso) return;
            List<DET_MOV_ARTICULOS> Items = new List<DET_MOV_ARTICULOS>();
            using (Entorno TEN = Entorno.GetInstance(false))
            {
                try
                {
                    // Only the caller that obtains the lock on the request id handles it; when the
                    // lock is not obtained the packs get no handling and Finish is not called
                    // here.
                    if (TEN.TryInsertLockRequest(request.Id))
                    {
                        ARTICULOS Art = new ARTICULOS(TEN);
                        foreach (IInputPack pp in request.Packs)
                        {
                            TEN.DB.AddParameter("CONTENIDO", pp.ScanCode);
                            // The scan code is looked up among barcodes and abbreviated codes to
                            // get the article code; Validar then decides whether the article
                            // exists.
                            Art.CODIGO_ = TEN.DB.GetString(DataBase.SQLBuscarCodigoEnCodBarraYCodAbr);
                            if (Art.Validar())
                            {
                                // The storage-control query runs with the shared SQL_ALMAC set to
                                // UBICACION and the article and Ubicacion as parameters; a zero
                                // result sends the pack back and skips it.
                                DataBase.SQL_ALMAC = "UBICACION";
                                TEN.DB.AddParameter("ARTICULO", Art.CODIGO_);
                                TEN.DB.AddParameter("UBICACION", Ubicacion);
                                if (TEN.DB.GetNumber(DataBase.SQLProControldEsAlmacen) == 0)
                                {
                                    pp.SetHandling(InputHandling.ReturnToCustomer);
                                    MyLogger.logger.Error("No se puede reingresar mercadería en la ubicación " + Art.CODIGO_, "ERROR EN ROWA");
                                    continue;
                                }
                                // The robot gets REMCAR_ as article id when the article has one
                                // and the article code otherwise, the same choice EnviarPedido
                                // makes for its criteria.
                                pp.SetArticleInformation(Art.REMCAR_.IsNullOrEmpty() ? Art.CODIGO_ : Art.REMCAR_, Art.DESCRI_, "", "", 0, null, null);
                                // Accepted packs are counted per article: three packs of article A
                                // and one of B give lines A=3 and B=1.
                                DET_MOV_ARTICULOS itemActual = Items.FirstOrDefault(x => x.ARTICU_ == Art.CODIGO_);
                                if (itemActual != null)
                                {
                                    itemActual.CANTID_++;
                                }
                                else
                                {
                                    Items.Add(new DET_MOV_ARTICULOS(TEN) { ARTICU_ = Art.CODIGO_, CANTID_ = 1 });
                                }
                                pp.SetHandling(InputHandling.Store);
                            }
                            else
                            {
                                pp.SetHandling(InputHandling.ReturnToCustomer);
                                MyLogger.logger.Error("No se encontró el artículo con código " + pp.ScanCode, "ERROR EN ROWA");
                            }
                        }
                        // The lines are booked with the ComproAJU voucher only when a purchase
                        // location is configured and at least one pack was accepted; the
                        // description uses the article of the last pack examined.
                        if ((UbicacionCompra > 0) && (Items.Count > 0))
                        {
                            BE_Comprobantes.BEComproStock ComproStock = new BE_Comprobantes.BEComproStock(TEN);
                            ComproStock.AjustarStkPosicion(ComproAJU, Ubicacion, Items, UbicacionCompra, "Request " + request.Id + " - " + request.ArticleId + " - " + Art.CODIGO_ + " - " + Art.DESCRI_);
                        }
                        // Finish returns the per-pack handling decisions to the robot; it runs
                        // whether or not an adjustment was booked, but an exception earlier skips
                        // it and is only logged.
                        request.Finish();
                    }
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error("Error en ROWA", "ROWA", ex);
                }
            }
        }

        /// <summary>
        /// Connects only when not already connected and returns the resulting connection state;
        /// exceptions are logged, forwarded through StateChange and turned into false.
        /// </summary>
        public bool Conectar()
        {
            try
            {
                if (!this.StorageSystem.Connected)
                {
                    this.StorageSystem.Connect(this.IP, (ushort)this.Puerto);
                    // Removing before adding keeps the pack-input handler from being attached
                    // twice across reconnects.
                    this.StorageSystem.PackInputRequested -= StorageSystem_PackInputRequested;
                    this.StorageSystem.PackInputRequested += StorageSystem_PackInputRequested;
                }
                return this.StorageSystem.Connected;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error("Al conectar ROWA", ex);
                StateChange?.Invoke(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the robot for stock delivery information with an empty filter; the reply is not
        /// read here.
        /// </summary>
        public void GetInfo()
        {
            this.StorageSystem.GetStockDeliveryInfo("");
        }

        /// <summary>
        /// Reconciles the whole robot stock with the system stock at Ubicacion and returns the
        /// number of adjustment lines produced.
        /// </summary>
        public async Task<int> UpdateAllStock()
        {
            List<IArticle> stockList = this.StorageSystem.GetStock(true, true);
            BEStock stock = new BEStock(this.EN);
            Dictionary<string, object> FiltroBusq = new Dictionary<string, object>
            {
                { "UBIINT__", Ubicacion }
            };
            // Products at Ubicacion are loaded with arguments 0 and 100; each product matched to a
            // robot article is removed from this list, so whatever remains afterwards had no robot
            // counterpart.
            List<Producto> items = (await stock.ConsultarElementosAsync(FiltroBusq, 0, 100)).ToList();
            List<DET_MOV_ARTICULOS> LstAju = new List<DET_MOV_ARTICULOS>();
            int contar = 0;
            foreach (CareFusion.Lib.StorageSystem.Wwks2.Types.Article stkArt in stockList)
            {
                // The robot quantity is taken once per robot article, not per scan-code group.
                int cantInt = ((Int32)(stkArt.Quantity)).NNInt32();
                // Packs are grouped by scan code, and the loop stops at the first group whose code
                // matches a product that validates, so each robot article adjusts at most one
                // product.
                foreach (var pack in stkArt.Packs.GroupBy(x => x.ScanCode))
                {
                    Producto item = items.FirstOrDefault(x => (x.CODBAR == pack.Key) || (x.CODABR == pack.Key));//Según el sistema ROWA el producto puede estar asociado por el codigo de barras o codigo abreviado x ej. 7790587002125
                    if (item != null)
                    {
                        stock.Article.CODIGO_ = item.CODART;
                        if (stock.Article.Validar())
                        {
                            // REMCAR_ is rewritten to the robot article id whenever they differ,
                            // so later orders and input requests use the robot's id.
                            if (stock.Article.REMCAR_ != stkArt.Id)
                            {
                                stock.Article.REMCAR_ = stkArt.Id;
                                stock.Article.Modificar();
                                StateChange?.Invoke($"Se agrega REMCAR_ : {stock.Article.CODIGO_}");
                            }
                            int itemCant = item.STKFIS.NNInt32();
                            // The line holds robot minus system: robot 5 and system 3 give +2,
                            // robot 1 and system 4 give -3.
                            if (cantInt != itemCant)
                            {
                                contar++;
                                LstAju.Add(new DET_MOV_ARTICULOS(this.EN) { ARTICU_ = item.CODART, CANTID_ = (cantInt - itemCant) });
                            }
                            items.Remove(item);
                            break;
                        }
                    }
                }
            }
            // Unmatched products with nonzero system stock are zeroed out: STKFIS 4 becomes a line
            // of -4.
            foreach (Producto item in items.Where(x => x.STKFIS != 0).ToList())
            {
                contar++;
                LstAju.Add(new DET_MOV_ARTICULOS(this.EN) { ARTICU_ = item.CODART, CANTID_ = -1 * item.STKFIS.NNInt32() });
            }
            // All lines go into one adjustment voucher, and only when there is at least one line.
            if (LstAju.Count > 0)
            {
                BE_Comprobantes.BEComproStock ComproStock = new BE_Comprobantes.BEComproStock(this.EN);
                ComproStock.AjustarStkPosicion(ComproAJU, Ubicacion, LstAju, UbicacionCompra, "Ajuste planilla x robot");
            }
            return contar;
        }

        /// <summary>
        /// Queries the robot for a single article id and returns that article's quantity, or 0 when
        /// the robot returns nothing.
        /// </summary>
        public int GetStockForID(String ID)
        {
            List<IArticle> stockList = this.StorageSystem.GetStock(true, true, ID, null, null, null, null);
            if (stockList.Count > 0)
            {
                return ((Int32)(((CareFusion.Lib.StorageSystem.Wwks2.Types.Article)stockList.FirstOrDefault(x => x.Id == ID)).Quantity)).NNInt32();
            }
            return 0;
        }

        /// <summary>
        /// Each read advances the port. With MaxPort 0 it alternates 2, 3, 2, 3; with MaxPort 4 it
        /// cycles 2, 3, 4, 2, because any value above MaxPort or below 2 wraps to 2, and with
        /// MaxPort 1 it always returns 2.
        /// </summary>
        public int PuertoSalida
        {
            get
            {
                if (MaxPort == 0)
                {
                    this.Salida_ = (this.Salida_ == 2) ? 3 : 2;
                }
                else
                {
                    this.Salida_++;
                    if ((this.Salida_ > MaxPort) || (this.Salida_ < 2))
                    {
                        this.Salida_ = 2;
                    }
                }
                return this.Salida_;
            }
        }

        /// <summary>
        /// Builds one adjustment line per ARTICU_ group among the dtReglas rows at this robot's
        /// location, comparing the robot quantity with the first row's STOCK___.
        /// </summary>
        public List<DET_MOV_ARTICULOS> GetListaDeAjusteStockDelPedido(DataTable dtReglas)
        {
            List<DET_MOV_ARTICULOS> Items = new List<DET_MOV_ARTICULOS>();
            try
            {
                var rulesrow = from row in dtReglas.AsEnumerable()
                               where row["UBICACN_"].NNInt32() == Ubicacion
                               group row by row.Field<string>("ARTICU_");
                // The robot is contacted only when there are matching rows and Conectar succeeds;
                // otherwise the list comes back empty.
                if (rulesrow.Count() > 0)
                {
                    if (Conectar())
                    {
                        foreach (var rr in rulesrow)
                        {
                            String Id = rr.First()["REMCAR_"].NNString();
                            // The robot is asked by REMCAR_, falling back to the article code when
                            // REMCAR_ is empty; robot 7 against stock 10 gives a line of -3.
                            int StockRobot = GetStockForID(Id == "" ? rr.Key : Id);
                            int StockActual = rr.First()["STOCK___"].NNInt32();
                            if (StockRobot != StockActual)
                            {
                                Items.Add(new DET_MOV_ARTICULOS(this.EN) { ARTICU_ = rr.Key, CANTID_ = (StockRobot - StockActual) });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and the lines built so far are returned.
                MyLogger.logger.Error(ex, "Al consultar items ROWA");
            }
            return Items;
        }

        /// <summary>
        /// Turns the order's shortage rows at this location, those with negative AJUSTE_, into
        /// positive quantities: AJUSTE_ -2 gives CANTID_ 2.
        /// </summary>
        public List<DET_MOV_ARTICULOS> GetListaDeAjustePorFaltante(int idPedido)
        {
            List<DET_MOV_ARTICULOS> Items = new List<DET_MOV_ARTICULOS>();
            DETMOVNOCONART DTNC = new DETMOVNOCONART(this.EN);
            DTNC.Consultar(DTNC.dt, "NUMERO_ = " + idPedido.ToString() + " and UBICACN_ = " + this.Ubicacion.ToString() + " and AJUSTE_ < 0");
            if ((DTNC.dt != null) && (DTNC.dt.Rows.Count > 0))
            {
                foreach (DataRow row in DTNC.dt.Rows)
                {
                    Items.Add(new DET_MOV_ARTICULOS(this.EN) { ARTICU_ = row["ARTICU_"].NNString(), CANTID_ = (-1 * row["AJUSTE_"].NNDecimal()) });
                }
            }
            return Items;
        }

        /// <summary>
        /// Sends an order's prepared lines at this location to the robot as one output process and
        /// returns false only if building or starting it fails. A missing order, or one not in
        /// EstadoEnPreparacion, throws; no prepared rows or a location that is not a robot returns
        /// true without sending.
        /// </summary>
        public bool EnviarPedido(int idPedido, short EstadoEnPreparacion)
        {
            bool RetVal = true;
            MOVNOCONTABLES MN = new MOVNOCONTABLES(this.EN);
            MN.NUMINT_ = idPedido;
            if (!MN.Validar())
                throw new Exception("No existe el Pedido");
            DETMOVNOCONART DTNC = new DETMOVNOCONART(this.EN);
            DTNC.Consultar(DTNC.dt, "NUMERO_ = " + idPedido.ToString() + " and UBICACN_ = " + this.Ubicacion.ToString() + " and PREPAR_ > 0");
            ARTICULOS Art = new ARTICULOS(this.EN);
            if ((DTNC.dt != null) && (DTNC.dt.Rows.Count > 0))
            {
                if (MN.ESTADO_ != EstadoEnPreparacion)
                    throw new Exception("Este pedido no se puede enviar a printer");
                // The order number is COMPRO_, an asterisk and the internal number, which
                // Output_Finished parses back. The process and port are taken before the location
                // is checked, so PuertoSalida advances even when nothing is sent.
                IOutputProcess output = this.StorageSystem.CreateOutputProcess(MN.COMPRO_ + "*" + idPedido.ToString(), this.PuertoSalida, 0, OutputProcessPriority.High);
                UBICACIONES_ART UB = new UBICACIONES_ART(this.EN);
                UB.NUMERO_ = this.Ubicacion;
                if (UB.Validar())
                {
                    if (UB.ROBOT_)
                    {
                        try
                        {
                            // Marking rows as sent, the log entry and the commit share one
                            // transaction that is rolled back if anything throws.
                            this.EN.InicioTransaccion();
                            int i = 0;
                            String DetHis = "";
                            foreach (DataRow row in DTNC.dt.Rows)
                            {
                                DTNC.SetProperty(row);
                                Art.CODIGO_ = DTNC.CODART_;
                                Art.Validar();
                                // Each criterion asks for PREPAR_ units under REMCAR_ when
                                // present, the id UpdateAllStock stores from the robot, else under
                                // the article code.
                                if (Art.REMCAR_ != "") output.AddCriteria(Art.REMCAR_, (UInt32)DTNC.PREPAR_.NNInt64());
                                else output.AddCriteria(Art.CODIGO_, (UInt32)DTNC.PREPAR_.NNInt64());
                                // i is the index of the criterion just added; its label carries
                                // the detail row's NUMINT_, which Output_Finished reads back from
                                // the first label to find the row.
                                output.Criteria[i].AddLabel(DTNC.NUMINT_.ToString(), DTNC.NUMINT_.ToString());

                                // ESTADO_ 1 marks the row as sent to the robot; Output_Finished
                                // later sets 2.
                                DTNC.ESTADO_ = 1;
                                DTNC.Modificar();

                                i++;
                                DetHis += DTNC.PREPAR_ + "-" + Art.CODIGO_ + "-" + Art.DESCRI_ + "\r\n";
                            }
                            // Shortage rows are appended as extra criteria labelled with the text
                            // [faltante] rather than a detail row number.
                            DTNC.Consultar(DTNC.dt, "NUMERO_ = " + idPedido.ToString() + " and UBICACN_ = " + this.Ubicacion.ToString() + " and AJUSTE_ < 0");
                            if ((DTNC.dt != null) && (DTNC.dt.Rows.Count > 0))
                            {
                                foreach (DataRow row in DTNC.dt.Rows)
                                {
                                    DTNC.SetProperty(row);
                                    Art.CODIGO_ = DTNC.CODART_;
                                    Art.Validar();
                                    // AJUSTE_ is negative here, so it is negated into a positive
                                    // quantity before the cast.
                                    if (Art.REMCAR_ != "") output.AddCriteria(Art.REMCAR_, (UInt32)(-1 * DTNC.AJUSTE_).NNInt64());
                                    else output.AddCriteria(Art.CODIGO_, (UInt32)(-1 * DTNC.AJUSTE_).NNInt64());
                                    output.Criteria[i].AddLabel("[faltante]", "[faltante]");
                                    i++;
                                    DetHis += "Faltante: " + DTNC.AJUSTE_ + "-" + Art.CODIGO_ + "-" + Art.DESCRI_ + "\r\n";
                                }
                            }
                            // The handler is attached before Start so the completion event reaches
                            // Output_Finished.
                            output.Finished += Output_Finished;
                            output.Start();
                            this.EN.GrabarLog(DataBase.LogImprimirListaEnPrintServer, "Se crea archivo: " + MN.COMPRO_ + MN.NROCOM_ + "\r\n" + DetHis, idPedido, "");
                            this.EN.FinTransaccion();
                            MyLogger.logger.Information("El pedido {idPedido} fue enviado a ROWA", idPedido, "ROWA");
                        }
                        catch (Exception ex)
                        {
                            MyLogger.logger.Error("Al enviar al pedido {idPedido} a ROWA", idPedido, "", ex);
                            RetVal = false;
                            this.EN.RollbackTransaccion();
                        }
                    }
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Sends the negative lines of a stock adjustment at this location to the robot, asking for
        /// the negated CANTID_: -3 requests 3 packs. Unlike EnviarPedido there is no transaction,
        /// no Finished handler and no row state change; a missing adjustment throws.
        /// </summary>
        public bool EnviarAjuste(int idAjuste)
        {
            bool RetVal = true;
            MOV_ARTICULOS MA = new MOV_ARTICULOS(this.EN);
            MA.NROINT_ = idAjuste;
            if (!MA.Validar())
                throw new Exception("No existe el ajuste");
            DET_MOV_ARTICULOS DMA = new DET_MOV_ARTICULOS(this.EN);
            DMA.Consultar(DMA.dt, "NROINT_ = " + idAjuste.ToString() + " and UBICACN_ = " + this.Ubicacion.ToString() + " and CANTID_ < 0");
            ARTICULOS Art = new ARTICULOS(this.EN);
            if ((DMA.dt != null) && (DMA.dt.Rows.Count > 0))
            {
                IOutputProcess output = this.StorageSystem.CreateOutputProcess(MA.COMPRO_ + "*" + idAjuste.ToString(), this.PuertoSalida, 0, OutputProcessPriority.High);
                UBICACIONES_ART UB = new UBICACIONES_ART(this.EN);
                UB.NUMERO_ = this.Ubicacion;
                if (UB.Validar())
                {
                    if (UB.ROBOT_)
                    {
                        try
                        {
                            int i = 0;
                            String DetHis = "";
                            foreach (DataRow row in DMA.dt.Rows)
                            {
                                DMA.SetProperty(row);
                                Art.CODIGO_ = DMA.ARTICU_;
                                Art.Validar();
                                if (Art.REMCAR_ != "") output.AddCriteria(Art.REMCAR_, (UInt32)(-1 * DMA.CANTID_).NNInt64());
                                else output.AddCriteria(Art.CODIGO_, (UInt32)(-1 * DMA.CANTID_).NNInt64());
                                // Labels carry the adjustment's NUMERO_.
                                output.Criteria[i].AddLabel(DMA.NUMERO_.ToString(), DMA.NUMERO_.ToString());
                                i++;
                                DetHis += DMA.CANTID_ + "-" + Art.CODIGO_ + "-" + Art.DESCRI_ + "\r\n";
                            }
                            output.Start();
                            this.EN.GrabarLog(DataBase.LogImprimirListaEnPrintServer, "Se crea archivo: " + MA.COMPRO_ + MA.NROCOM_ + "\r\n" + DetHis, idAjuste, "");
                            MyLogger.logger.Information("El ajuste {idAjuste} fue enviado a ROWA", idAjuste, "ROWA");
                        }
                        catch (Exception ex)
                        {
                            MyLogger.logger.Error("Al enviar al ajuste {idAjuste} a ROWA", idAjuste, "", ex);
                            RetVal = false;
                        }
                    }
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Handles the end of an order's output process on the library callback, with its own
        /// Entorno and transaction.
        /// </summary>
        private void Output_Finished(object sender, EventArgs e)
        {
            IOutputProcess output = (IOutputProcess)sender;
            using (Entorno TEN = Entorno.GetInstance(false))
            {
                try
                {
                    TEN.InicioTransaccion();
                    MOVNOCONTABLES mNC = new MOVNOCONTABLES(TEN);
                    // The order's internal number is read from the fifth character on, matching
                    // the COMPRO_*number format set by EnviarPedido when COMPRO_ has three
                    // characters.
                    mNC.NUMINT_ = output.OrderNumber.Substring(4).NNInt32();
                    if (mNC.Validar())
                    {
                        String sStat = $"Order: {mNC.COMPRO_} {mNC.NROCOM_} Status = [" + output.State + "]";
                        StateChange?.Invoke(sStat);
                        DETMOVNOCONART DTNC = new DETMOVNOCONART(TEN);
                        // Removed or Removing means the robot delivered: every prepared row and
                        // every shortage row of the order at this location gets ESTADO_ 2.
                        if ((output.State.ToString() == "Removed") || (output.State.ToString() == "Removing"))
                        {
                            DTNC.Consultar(DTNC.dt, "NUMERO_ = " + mNC.NUMINT_ + " and UBICACN_ = " + this.Ubicacion.ToString() + " and PREPAR_ > 0");
                            if ((DTNC.dt != null) && (DTNC.dt.Rows.Count > 0))
                            {
                                foreach (DataRow row in DTNC.dt.Rows)
                                {
                                    DTNC.SetProperty(row);
                                    DTNC.ESTADO_ = 2;
                                    DTNC.Modificar();
                                }
                            }
                            DTNC.Consultar(DTNC.dt, "NUMERO_ = " + mNC.NUMINT_ + " and UBICACN_ = " + this.Ubicacion.ToString() + " and AJUSTE_ < 0");
                            if ((DTNC.dt != null) && (DTNC.dt.Rows.Count > 0))
                            {
                                foreach (DataRow row in DTNC.dt.Rows)
                                {
                                    DTNC.SetProperty(row);
                                    DTNC.ESTADO_ = 2;
                                    DTNC.Modificar();
                                }
                            }
                        }
                        else if (output.State.ToString() == "OutputAbort")
                        {
                            // On OutputAbort each criterion is compared with the packs actually
                            // delivered for its article id, and the row named by its first label
                            // keeps the smaller quantity: PREPAR_ 5 with 3 packs out leaves 3,
                            // PREPAR_ 2 with 3 out leaves 2.
                            ICriteria[] outputPacks = output.Criteria;
                            foreach (ICriteria cri in outputPacks)
                            {
                                uint cri_Quant = cri.Quantity;
                                int DTNCNUMINT_ = cri.Labels[0].TemplateId.NNInt32();
                                int cmpl = (from p in output.Packs where p.ArticleId == cri.ArticleId select p).Count();
                                String sResu = "\r\nArtículo " + cri.ArticleId + ": " + cri_Quant + " - recuperado/s " + cmpl;
                                StateChange?.Invoke(sStat);
                                sStat += "\r\n" + sResu;
                                DTNC.NUMINT_ = DTNCNUMINT_;
                                // Only criteria whose label yields a positive row number that
                                // validates are updated.
                                if ((DTNCNUMINT_ > 0) && (DTNC.Validar()))
                                {
                                    DTNC.PREPAR_ = (cmpl > DTNC.PREPAR_) ? DTNC.PREPAR_ : cmpl;
                                    DTNC.ESTADO_ = 2;
                                    DTNC.Modificar();
                                }

                            }
                        }
                        // Runs for every final state, after the row updates and inside the same
                        // transaction.
                        this.StockHelper.VerificaSiPasaAYaPreparado(ref mNC, ref DTNC);
                        TEN.GrabarLog(DataBase.LogAccionDelRobot, sStat, mNC.NUMINT_, "");
                        TEN.FinTransaccion();
                        MyLogger.logger.Information(sStat, "ROWA");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure rolls back all row updates and the log entry for this callback.
                    TEN.RollbackTransaccion();
                    MyLogger.logger.Error(ex, "Al recibir información de ROWA", output.OrderNumber);
                    StateChange?.Invoke(ex.Message);
                }
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposes EN, which came from the caller, then disconnects and disposes the robot
        /// connection if one was created; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.EN.Dispose();
                    if (this.StorageSystem != null)
                    {
                        if (StorageSystem.Connected) this.StorageSystem.Disconnect();
                        this.StorageSystem.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        // Este código se agrega para implementar correctamente el patrón descartable.
        public void Dispose()
        {
            // No cambie este código. Ponga el código de limpieza en Dispose(bool disposing) antes.
            Dispose(true);
        }

        #endregion
    }
}
