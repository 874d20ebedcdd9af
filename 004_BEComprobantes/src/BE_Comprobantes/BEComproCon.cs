/*
 * Holds the working state of an accounting voucher: a header row (Cab) created on demand, the
 * account and titular behind it, the cash register and turn, the currency, and cached DataTables
 * for detail lines, applications, card coupons and tax detail. Most table properties create their
 * entity on first read, bound to the environment EN. Setting NroCtaCte or NroCtaCteTit copies the
 * number into Cab and reloads the matching CUENTAS row. The Dt* methods share one pattern: a
 * passed table replaces the cache, a nonzero key forces a database query, and otherwise the cached
 * table is returned. Query parameters are added to EN.DB right before the EN.Query or GetNumber
 * call that uses them.
 */
using Comunes;
using SqlKata;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BE_Comprobantes
{

    public partial class BEComproCon : BEComprobantes
    {
        public bool EnModoLiqTar = false;

        public int CancelarCabeceraFiscal = 0;

        public decimal difRedo = 0;

        private MOVCONTABLES Cab_;
        private ASIENTOS Asi_;
        private CUENTAS Cta_, Tit_;
        private REGIVA RIV_;
        private REGIBR RIB_;
        private LOCALIDADES Loc_;
        private BE_Ventas.BEVentas Ven_;
        private MOVVENTAS MV_;
        private MOVCAJAS MCaja_;
        private CAJAS Caja_;

        private LISTAPRECIOS lis_;
        private CENTROS_COSTO cen_;

        private BEComprobantes AuxCom;
        private BE_Stock.BEStock ArtHelper_;
        private BE_Tesoreria.BETesoreria TesoHelper_;
        private SylaVel.Entorno newEN;

        private decimal SaldoActualCheques;
        private bool YaDevolviSaldoCheques;
        private int IDCtaxDef_;

        /// <summary>
        /// YaDevolviSaldo and YaDevolviSaldoCheques are set back to false by the NroCtaCte setter,
        /// so a change of account marks the held balances as not yet returned for the new account.
        /// </summary>
        private bool YaDevolviSaldo;
        private decimal SaldoActual;

        private Evaluator _EvaRet;


        /// <summary>
        /// The setter detaches the GetVariable handler from the evaluator being replaced and
        /// attaches it to the new one. Only the current evaluator therefore raises GetVariable into
        /// EvaRet_GetVariable, and assigning null leaves no handler attached. The setter is
        /// synchronized, so two threads cannot swap evaluators at the same time.
        /// </summary>
        private Evaluator EvaRet
        {
            [System.Diagnostics.DebuggerNonUserCode()]
            get { return this._EvaRet; }
            [System.Diagnostics.DebuggerNonUserCode()]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                if (this._EvaRet != null)
                {
                    this._EvaRet.GetVariable -= new Evaluator.GetVariableEventHandler(this.EvaRet_GetVariable);
                }

                this._EvaRet = value;
                if (this._EvaRet != null)
                {
                    this._EvaRet.GetVariable += new Evaluator.GetVariableEventHandler(this.EvaRet_GetVariable);
                }
            }
        }

        /// <summary>
        /// dtDet_, dtApli_, dtCupLiq_ and dtDetImp_ are the caches that DtDet, DtApli, DtCupLiq and
        /// DtDetImp return when no reload is asked for.
        /// </summary>
        DataTable dtDet_, dtApli_, dtCup_, dtCupLiq_, dtEfe_, dtPer_, dtCheP_, dtChe3_, dtTran_, dtRetDet_, dtRetDin_, dtDtos_, dtCar_, dtReglas_, dtDetImp_;
        DataRow[] arrayRet;
        (decimal retGan, decimal retIVA, decimal retSUSS, decimal retIBr) retFuera;
        bool EstoyCalculando = false;
        private int idProxComp_;
        private DataSet dsComposiciones_;
        private decimal NetoOriginal;

        public decimal InfoPerIBRVtas;
        public decimal InfoPerIBRVtasNeto;
        public decimal InfoPerMunVtas;
        public decimal InfoPerMunVtasNeto;
        private bool EventsSubscribed;

        public event HayEventoEventHandler HayEvento;

        /// <summary>
        /// Constructor de la clase
        /// </summary>
        /// <param name="e">Entorno con el que se trabajará</param>
        public BEComproCon(SylaVel.Entorno e) : base(e)
        {
            // The evaluator is assigned through the EvaRet property, not the field, so that its
            // GetVariable handler is attached from the start.
            EvaRet = new Evaluator();
            SubscribeToEvents();
        }

        public bool EsLiquidacionDeCARNE
        {
            get
            {
                // Matches the header's observation text in upper case, so letter case does not
                // matter. The single | evaluates both Contains calls.
                return Cab.OBSERV_.ToUpper().Contains("CARNE") | Cab.OBSERV_.ToUpper().Contains("GANADO");
            }
        }
        public bool EsLiquidacionDePOLLO
        {
            get
            {
                return Cab.OBSERV_.ToUpper().Contains("AVES") | Cab.OBSERV_.ToUpper().Contains("POLLO");
            }
        }
        public bool EsLiquidacionDeCERDO
        {
            get
            {
                return Cab.OBSERV_.ToUpper().Contains("VIVO") | Cab.OBSERV_.ToUpper().Contains("MEDIA RES");
            }
        }
        /// <summary>
        /// Runs a count query for Cab.ASIENT_ on every read, so callers that test it several times
        /// query the database each time.
        /// </summary>
        public bool EsLiquidacionConsignada
        {
            get
            {
                string consulta = BE_Queries.SQL_CantFactConsignacion;
                EN.DB.AddParameter("@ASI", Cab.ASIENT_);
                return EN.DB.GetNumber(consulta) > 0;
            }
        }
        /// <summary>
        /// Consigned liquidations pick a use case by the kind of livestock, tested in the order
        /// CERDO, POLLO, CARNE. An observation that mentions both "VIVO" and "AVES" therefore
        /// resolves as CERDO. A consigned liquidation that matches none of them returns "".
        /// Liquidations that are not consigned use the client use case keyed by "10" plus Codigo.
        /// </summary>
        public string GetUseCaseLiquidacion
        {
            get
            {
                if (EsLiquidacionConsignada)
                {
                    if (EsLiquidacionDeCERDO)
                    {
                        return Sis.GetUseCase(UNegocioEnum.RII, BE_Queries.SQL_Recibos1Consignac, "", false, "");
                    }
                    if (EsLiquidacionDePOLLO)
                    {
                        return Sis.GetUseCase(UNegocioEnum.RII, BE_Queries.SQL_Recibos1ConsignacAves, "", false, "");
                    }
                    if (EsLiquidacionDeCARNE)
                    {
                        return Sis.GetUseCase(UNegocioEnum.RII, BE_Queries.SQL_Recibos1ConsignacCarne, "", false, "");
                    }
                    return "";
                }
                return Sis.GetUseCase(UNegocioEnum.Clientes, "10" + this.Codigo, "", false, "");
            }
        }

        /// <summary>
        /// Modulo de Stock.
        /// </summary>
        public BE_Stock.BEStock StockHelper
        {
            // Each of the helper and table properties below creates its object on first read,
            // bound to EN, and then returns that same instance. Properties that have a setter let
            // callers replace the instance.
            get
            {
                if (ArtHelper_ == null)
                {
                    ArtHelper_ = new BE_Stock.BEStock(this.EN);
                }
                return ArtHelper_;
            }
        }
        public BE_Tesoreria.BETesoreria TesoreriaHelper
        {
            get
            {
                if (TesoHelper_ == null)
                {
                    TesoHelper_ = new BE_Tesoreria.BETesoreria(EN);
                }
                return TesoHelper_;
            }
        }
        public bool CajaAbierta
        {
            get
            {
                // Validar loads the movement row first. The register counts as open only when
                // there is a turn number and FECCIE_ still holds DateTime's default, meaning no
                // closing date has been written.
                MCaja.Validar();
                if (MCaja.NROMOV_ != 0)
                {
                    return MCaja.FECCIE_ == default;
                }
                return false;
            }
        }

        /// <summary>
        /// DtReglas is called twice: the call with true must return a table, and only then is the
        /// call with false checked for rows. The &amp;&amp; skips the second call when the first
        /// returns null.
        /// </summary>
        public bool HayReglasParaAplicar(int IDComproRegla = 0)
        {
            return DtReglas(true, IDComproRegla) != null && DtReglas(false, IDComproRegla).Rows.Count > 0;
        }

        public short ListaXDefecto
        {
            get
            {
                short lista;
                // CampoCtaParaListaPorDefecto picks which account field holds the default price
                // list. 0 gives list 0, 1 reads Cta.NUMER1_, and any other value reads
                // Cta.NUMER2_.
                switch (CampoCtaParaListaPorDefecto)
                {
                    case 0:
                        lista = 0;
                        break;
                    case 1:
                        lista = Comunes.FuncionesComunes.NNInt16(Cta.NUMER1_);
                        break;
                    default:
                        lista = Comunes.FuncionesComunes.NNInt16(Cta.NUMER2_);
                        break;
                }
                return lista;
            }
        }

        public string DefaultNroAutoriCupon
        {
            get
            {
                // Built from point of sale, register number and turn. For example, PtoVta 2,
                // NROCAJ_ 5 and NROMOV_ 37 give "0002-0005-37".
                return this.PtoVta.ToString("0000") + "-" + this.MCaja.NROCAJ_.ToString("0000") + "-" + this.MCaja.NROMOV_.ToString().Trim();
            }
        }
        public string DefaultNroCupon
        {
            get
            {
                // Uses local time down to the second, so two calls within the same second return
                // the same text.
                return System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            }
        }

        /// <summary>
        /// Propiedad para saber si el titular es Consumidor Final
        /// </summary>
        public bool EsConsumidorFinal
        {
            get
            {
                // The titular takes precedence once it has a number; otherwise the voucher's own
                // account is tested. Both the VAT regime 3 test and the name test must hold.
                if (Tit.NUMINT_ != 0)
                {
                    return Tit.REGIVA_ == 3 & Tit.NOMBRE_.ToUpper().Contains("CONSUMIDOR FINAL");
                }
                return Cta.REGIVA_ == 3 & Cta.NOMBRE_.ToUpper().Contains("CONSUMIDOR FINAL");
            }
        }
        public bool HayCancelacion
        {
            get;
            private set;
        }
        public bool HayPagoACta
        {
            get
            {
                // True when the header total is greater than Cab.DEDTOT_.
                return Cab.TOTAL_ > Cab.DEDTOT_;
            }
        }
        public int CanLineas
        {
            get;
            private set;
        }
        public decimal CanArticulos
        {
            get;
            private set;
        }
        public decimal Rentabilidad
        {
            get;
            private set;
        }
        public decimal CanBultos
        {
            get;
            private set;
        }
        public decimal CanKilos
        {
            get;
            private set;
        }
        public decimal CanCajas
        {
            get;
            private set;
        }
        public decimal TotalAplicadoEnMonedaOriginal
        {
            get;
            private set;
        }
        public string NroComGraba
        {
            get
            {
                // The getter rebuilds the number and writes it into Cab.NROCOM_ as a side effect.
                // For example, PtoVta 3, Numero 1234 and Letra "a" give "000300001234A": 4 + 8 + 1
                // = 13 characters.
                Cab.NROCOM_ = this.PtoVta.ToString("0000") + this.Numero.ToString("00000000") + Letra.Trim().ToUpper();
                return Cab.NROCOM_;
            }
            set
            {
                // The setter splits the value back into point of sale (first 4), number (next 8)
                // and letter (last 1). Any value that is not exactly 13 characters long is ignored
                // and leaves every field unchanged.
                if (value.Length == 13)
                {
                    this.PtoVta = Comunes.FuncionesComunes.NNInt16(Comunes.FuncionesComunes.Left(value, 4));
                    this.Numero = Comunes.FuncionesComunes.NNInt32(value.Substring(4, 8));
                    this.Letra = Comunes.FuncionesComunes.Right(value, 1);
                    Cab.NROCOM_ = value;
                }
            }
        }
        public MOVVENTAS MV
        {
            get
            {
                if (MV_ == null)
                {
                    MV_ = new MOVVENTAS(EN);
                }
                return MV_;
            }
            set
            {
                MV_ = value;
            }
        }
        public REGIVA RIV
        {
            get
            {
                if (RIV_ == null)
                {
                    RIV_ = new REGIVA(EN);
                }
                return RIV_;
            }
            set
            {
                RIV_ = value;
            }
        }
        public REGIBR RegIBR
        {
            get
            {
                if (RIB_ == null)
                {
                    RIB_ = new REGIBR(EN);
                }
                return RIB_;
            }
            set
            {
                RIB_ = value;
            }
        }
        public LOCALIDADES Locali
        {
            get
            {
                if (Loc_ == null)
                {
                    Loc_ = new LOCALIDADES(EN);
                }
                return Loc_;
            }
            set
            {
                Loc_ = value;
            }
        }
        public string DomicilioCompleto
        {
            get
            {
                // Locali holds whatever locality was loaded last. The NroCtaCte setter reloads it
                // only when the header has no titular yet.
                return Cta.DOMICI_.Trim() + " " + Cta.BARRIO_.Trim() + " " + Locali.NOMBRE_.Trim();
            }
        }
        /// <summary>
        /// Tabla de Caja.
        /// </summary>
        public CAJAS Caja
        {
            get
            {
                if (Caja_ == null)
                {
                    Caja_ = new CAJAS(EN);
                }
                return Caja_;
            }
            set
            {
                Caja_ = value;
            }
        }
        /// <summary>
        /// Tabla de movimientos de caja.
        /// </summary>
        public MOVCAJAS MCaja
        {
            get
            {
                if (MCaja_ == null)
                {
                    MCaja_ = new MOVCAJAS(EN);
                }
                return MCaja_;
            }
            set
            {
                MCaja_ = value;
            }
        }
        public int TurnoCaja
        {
            get
            {
                return MCaja.NROMOV_;
            }
            set
            {
                // The order matters: the movement must be validated first, because the register
                // number copied into Caja comes from the loaded movement row.
                MCaja.NROMOV_ = value;
                MCaja.Validar();
                Caja.NUMERO_ = MCaja.NROCAJ_;
                Caja.Validar();
            }
        }
        public LISTAPRECIOS LIS
        {
            get
            {
                if (lis_ == null)
                {
                    lis_ = new LISTAPRECIOS(EN);
                }
                return lis_;
            }
            set
            {
                lis_ = value;
            }
        }
        public CUENTAS Cta
        {
            get
            {
                if (Cta_ == null)
                {
                    Cta_ = new CUENTAS(EN);
                }
                return Cta_;
            }
            set
            {
                Cta_ = value;
            }
        }
        public CUENTAS Tit
        {
            get
            {
                if (Tit_ == null)
                {
                    Tit_ = new CUENTAS(EN);
                }
                return Tit_;
            }
            set
            {
                Tit_ = value;
            }
        }
        public int NroCtaCteTit
        {
            get
            {
                // Every read re-validates Tit against Cab.NUMTIT_, which hits the database each
                // time.
                Tit.NUMINT_ = Cab.NUMTIT_;
                Tit.Validar();
                return Cab.NUMTIT_;
            }
            set
            {
                Cab.NUMTIT_ = value;
                Tit.NUMINT_ = value;
                // When the titular number does not validate, its name and domicile are blanked so
                // stale data from a previous account is not copied into the header.
                if (!Tit.Validar())
                {
                    Tit.NOMBRE_ = "";
                    Tit.DOMICI_ = "";
                }
                // The titular's name overwrites TITULA_ when the titular is a different account
                // from CTACTE_, or when no name was set. When titular and account are the same, a
                // name already typed is kept. The CUIT is always taken from Tit.
                if (Cab.CTACTE_ != Cab.NUMTIT_ || string.IsNullOrEmpty(Cab.TITULA_))
                {
                    Cab.TITULA_ = Tit.NOMBRE_;
                }
                Cab.CUIT_ = Tit.CUIT_;
            }
        }
        public MOVCONTABLES Cab
        {
            get
            {
                if (Cab_ == null)
                {
                    // A header created here starts dated with the server's date, not the local
                    // clock.
                    Cab_ = new MOVCONTABLES(EN)
                    {
                        FECHA_ = EN.FechaServer()
                    };
                }
                return Cab_;
            }
            set
            {
                Cab_ = value;
            }
        }
        public ASIENTOS Asi
        {
            get
            {
                if (Asi_ == null)
                {
                    Asi_ = new ASIENTOS(EN);
                }
                return Asi_;
            }
            set
            {
                Asi_ = value;
            }
        }

        /// <summary>
        /// Looks up the discount or surcharge rule for the line's article code, the account number
        /// and the account type, and writes the amount into the row's DESC_ or RECA_ column. Day
        /// counts are measured from the invoice date and the due date to fechaCom. A null row
        /// returns before any query runs.
        /// </summary>
        public void CalcularDtosYRecargos(DataRow dr, int ctacte, System.DateTime fechaCom, System.DateTime fecha, System.DateTime fecven)
        {
            decimal descuento = 0;
            decimal recargo = 0;
            int diasVencido = (fechaCom - fecven).Days;
            int dias = (fechaCom - fecha).Days;
            if (dr == null)
            {
                return;
            }
            // Only the first matching rule is used, even when several rows match.
            string select = "SELECT DESC_, IV_, APLICA_ FROM DTOS WHERE DIAS <= @DIAS AND (DIAS >= @DIAS1 OR DIAS1 >= @DIAS1) AND NUMINT = @numint AND CODIGO = @CODIGO AND @TIPO = TIPO_";
            EN.DB.AddParameter("@DIAS", dias);
            EN.DB.AddParameter("@DIAS1", diasVencido);
            EN.DB.AddParameter("@numint", ctacte);
            EN.DB.AddParameter("@CODIGO", Comunes.FuncionesComunes.NNString(dr[BE_Queries.COL_Codigo]));
            EN.DB.AddParameter("@Tipo", Cta.TIPO_);
            var dtDtos = EN.Query(select);
            if (dtDtos != null && dtDtos.Rows.Count > 0)
            {
                decimal porcentaje = Comunes.FuncionesComunes.NNDecimal(dtDtos.Select().FirstOrDefault()["DESC_"]);
                bool sobreIva = Comunes.FuncionesComunes.NNInt16(dtDtos.Select().FirstOrDefault()["IV_"]) == 1;
                decimal precio = Comunes.FuncionesComunes.NNDecimal(dr[BE_Queries.COL_Precio]);
                // When the rule applies over VAT, the base becomes the VAT-inclusive price scaled
                // by Total/Cantidad and rounded to 2 decimals.
                if (sobreIva)
                {
                    decimal factor = Comunes.FuncionesComunes.NNDecimal(dr[BE_Queries.COL_Total]) / Comunes.FuncionesComunes.NNDecimal(dr[BE_Queries.COL_Cantidad]);
                    precio = Math.Round(Comunes.FuncionesComunes.NNDecimal(dr[BE_Queries.COL_PrecioConIva]) * factor, 2);
                }
                // APLICA_ 1 makes the amount a discount; any other value makes it a surcharge. The
                // expression reduces to precio * porcentaje / 100. For example, price 200 at 10%
                // gives 20. The other column is written as 0.
                if (Comunes.FuncionesComunes.NNInt16(dtDtos.Select().FirstOrDefault()["APLICA_"]) == 1)
                {
                    descuento = precio - (precio - precio * (porcentaje / 100m));
                }
                else
                {
                    recargo = precio - (precio - precio * (porcentaje / 100m));
                }
                dr["DESC_"] = Math.Round(descuento, 2);
                dr["RECA_"] = Math.Round(recargo, 2);
            }
        }


        /// <summary>
        /// Devuelve el dataTable de Aplicaciones, que viene de la tabla de Asientos.
        /// </summary>
        public DataTable DtApli(int nCta = 0, int nroAsiConsulta = 0, int nUni = 0, int nSuc = 0, DataTable dtApl = null)
        {
            // A passed table replaces the cache and is returned without any query. Otherwise a
            // query runs when nothing is cached or when an account or an entry number is given;
            // DtApli() with no arguments returns the cache.
            if (dtApl != null)
            {
                dtApli_ = dtApl;
                return dtApli_;
            }
            if (dtApli_ == null || nroAsiConsulta != 0 || nCta != 0)
            {
                string consulta;
                if (nroAsiConsulta == 0)
                {
                    // For an account, the query is narrowed by the ListaCobPag type list when that
                    // list is not empty, and by business unit only when nUni is nonzero.
                    EN.DB.AddParameter("@CTACTE", nCta);
                    EN.DB.AddParameter("@SUCURSA", nSuc);
                    EN.DB.AddParameter("@Fecha", EN.FechaServer());
                    string text = ListaCobPag;

                    consulta = BE_Queries.SQL_DevDatoApli;
                    consulta += "" + (!string.IsNullOrEmpty(text) ? " AND asi.TIPO_ IN (" + text + ")" : "");

                    if (nUni != 0)
                    {
                        EN.DB.AddParameter("@UNI", nUni);
                        consulta += " AND (asi.UNEGOCIO = @UNI)";
                    }
                }
                else
                {
                    // For a single entry, internal vouchers use the applications query by entry.
                    // Other vouchers use a query that also takes the header date.
                    EN.DB.AddParameter("@ASI", nroAsiConsulta);
                    if (EsInterno)
                    {
                        consulta = BE_Queries.SQL_APLICACIONES_ASI;
                    }
                    else
                    {
                        EN.DB.AddParameter("@Fecha", Cab.FECHA_);
                        consulta = BE_Queries.SQL_DevDatoApli2;
                    }
                }
                dtApli_ = EN.Query(consulta);
            }
            return dtApli_;
        }
        /// <summary>
        /// Devuelve el dataTable que viene de la tabla de Detalle
        /// </summary>
        public DataTable DtDet()
        {
            return DtDet(0, null);
        }

        /// <summary>
        /// Devuelve el dataTable que viene de la tabla de Detalle
        /// </summary>
        public DataTable DtDet(int nAsi = 0, DataTable dtDetalle = null)
        {
            if (dtDetalle != null)
            {
                dtDet_ = dtDetalle;
                return dtDet_;
            }
            // With nAsi 0 the query only supplies the column layout: its rows are cleared, leaving
            // an empty table for new lines. With a nonzero nAsi the stored lines of that entry are
            // loaded and reshaped.
            if (dtDet_ == null || nAsi != 0)
            {
                string consulta = BE_Queries.SQL_DevDatoDetCVe;

                EN.DB.AddParameter("@CuentaMatrizPuedeVender", this.MuestraColumnaEnUnidad);
                EN.DB.AddParameter("@FECHA_", Cab.FECHA_);
                if (nAsi != 0)
                {
                    consulta += " AND (det.NUMCOM = @ASI)";
                    EN.DB.AddParameter("@ASI", nAsi);
                }
                dtDet_ = EN.Query(consulta);
                dtDet_.TableName = "DET";
                if (nAsi == 0)
                {
                    dtDet_.Rows.Clear();
                }
                else
                {
                    // Rows are walked from last to first so that removing a row does not shift the
                    // ones still to be visited. An INTERNO row with a nonzero quantity is merged
                    // into the row above it. For example, a parent with quantity 3 followed by an
                    // internal row with 2 becomes 5, with CantidadInterno 2 and Composicion set to
                    // the internal row's code.
                    for (var i = dtDet_.Rows.Count - 1; i >= 0; i += -1)
                    {
                        var drLeido = dtDet_.Rows[i];
                        if (i > 0)
                        {
                            var drPadre = dtDet_.Rows[i - 1];

                            if (Comunes.FuncionesComunes.NNBoolean(drLeido["INTERNO"]) && Comunes.FuncionesComunes.NNDecimal(drLeido["Cantidad"]) != 0m)
                            {
                                decimal cant = Comunes.FuncionesComunes.NNDecimal(drLeido["Cantidad"]);
                                drPadre["CantidadInterno"] = cant;
                                drPadre["Cantidad"] = Comunes.FuncionesComunes.NNDecimal(drPadre["Cantidad"]) + cant;
                                drPadre["Composicion"] = Comunes.FuncionesComunes.NNString(drLeido["Codigo"]);
                                drPadre["IDFila"] = 1;
                                dtDet_.Rows.Remove(drLeido);
                            }
                        }
                    }
                    dtDet_.AcceptChanges();

                    DsComposiciones.Tables.Clear();
                    // Rows that belong to a composition are moved out of the detail into a table
                    // named "IDCOMP" plus their composition id in DsComposiciones. Each such table
                    // is loaded once from StockHelper.ConsultarComposicion and reused for later
                    // rows with the same id. Rows that have a composition id but are not
                    // composition rows stay and are flagged EsArticulo.
                    for (var i = dtDet_.Rows.Count - 1; i >= 0; i += -1)
                    {
                        var drLeido = dtDet_.Rows[i];
                        if (Comunes.FuncionesComunes.NNInt32(drLeido["IDComposicion"]) != 0 && !Comunes.FuncionesComunes.NNBoolean(drLeido["IsComposicion"]))
                        {
                            drLeido["EsArticulo"] = true;
                        }

                        if (Comunes.FuncionesComunes.NNBoolean(drLeido["IsComposicion"]) & Comunes.FuncionesComunes.NNInt32(drLeido["IDComposicion"]) != 0)
                        {
                            if (!DsComposiciones.Tables.Contains("IDCOMP" + Comunes.FuncionesComunes.NNInt32(drLeido["IDComposicion"]).ToString()))
                            {
                                StockHelper.DtComp = StockHelper.ConsultarComposicion("", 0, Comunes.FuncionesComunes.NNInt32(drLeido["IDComposicion"]), decimal.One);
                                StockHelper.DtComp.TableName = "IDCOMP" + Comunes.FuncionesComunes.NNInt32(drLeido["IDComposicion"]).ToString();
                                DsComposiciones.Tables.Add(StockHelper.DtComp);
                            }

                            var drLeidoEncontrado = DsComposiciones.Tables["IDCOMP" + Comunes.FuncionesComunes.NNInt32(drLeido["IDComposicion"]).ToString()].NewRow();
                            drLeidoEncontrado["Codigo"] = drLeido["Codigo"];
                            drLeidoEncontrado["Descripcion"] = drLeido["Descripcion"];
                            drLeidoEncontrado["Cantidad"] = drLeido["Cantidad"];
                            drLeidoEncontrado["CantidadInterno"] = drLeido["Cantidad"];
                            drLeidoEncontrado["PrecioInterno"] = drLeido["PrecioInterno"];
                            DsComposiciones.Tables["IDCOMP" + Comunes.FuncionesComunes.NNInt32(drLeido["IDComposicion"]).ToString()].Rows.Add(drLeidoEncontrado);

                            dtDet_.Rows.Remove(drLeido);
                        }
                    }
                    // AcceptChanges leaves every row Unchanged, which SetAdded below requires.
                    dtDet_.AcceptChanges();
                    bool tok = !DiscrIVA();
                    foreach (DataRow drPadre in dtDet_.Rows)
                    {
                        // Each loaded line is marked Added and its computed columns are zeroed, so
                        // the voucher treats it as a new line and CalcSubTot recomputes it.
                        drPadre.SetAdded();
                        drPadre["VALOR_"] = 0.0;
                        drPadre["PIVA_"] = 0.0;
                        drPadre["SUBTOTAL"] = 0.0;
                        drPadre["Rentabilidad"] = 0.0;
                        drPadre["NumModelo"] = 0;
                        if (tok)
                        {
                            // When VAT is not shown separately, the stored net price is grossed
                            // up. For example, 100 with PIVA 21 becomes 121.0000.
                            drPadre["Precio"] = Math.Round(Comunes.FuncionesComunes.NNDecimal(drPadre["Precio"]) * (decimal.One + Comunes.FuncionesComunes.NNDecimal(drPadre["PIVA"]) / 100m), 4);
                        }
                        // For a currency other than 1 with a nonzero rate, the price is recomputed
                        // from PrecioM1 divided by the rate. This overrides the VAT gross-up
                        // above.
                        if (Cab.MONEDA_ != 1 && Cab.TASA_ != 0m)
                        {
                            drPadre["Precio"] = Comunes.FuncionesComunes.NNDecimal(drPadre["PrecioM1"]) / Cab.TASA_;
                            drPadre["Precio_Bonificado"] = Comunes.FuncionesComunes.NNDecimal(drPadre["Precio_Bonificado1"]) / Cab.TASA_;
                        }
                        CalcSubTot(drPadre);
                    }
                }
            }
            return dtDet_;
        }

        public DataTable DtLiq { get; set; }
        public DataRow DrCheRec { get; set; }

        public DataTable SetDtCupLiq(DataTable dtCupLi)
        {
            return DtCupLiq(0, 0, false, dtCupLi);
        }
        public DataTable DtCupLiq()
        {
            return DtCupLiq(0, 0, false, null);
        }
        public DataTable DtCupLiq(int nAsi = 0, int nTar = 0, bool Recargar = false, DataTable dtCupLi = null)
        {
            if (dtCupLi != null)
            {
                dtCupLiq_ = dtCupLi;
                return dtCupLiq_;
            }
            // With no entry number, the pending card coupons of the current turn are loaded (TIPO_
            // 1, NROASI 0, LIQU 1), optionally for one card. A CantCupones column is added to the
            // result. This result is cached until Recargar is true or a table is passed in.
            if (nAsi == 0)
            {
                if (Recargar || dtCupLiq_ == null)
                {
                    BE_Tesoreria.BETesoreria tesoreria = new BE_Tesoreria.BETesoreria(EN);
                    Dictionary<string, object> filtros = new Dictionary<string, object>
                    {
                        ["TIPO_"] = 1,
                        ["TURNO"] = TurnoCaja,
                        ["NROASI"] = 0,
                        ["LIQU"] = 1
                    };
                    if (nTar != 0)
                    {
                        filtros.Add("IDTAR", nTar);
                    }
                    dtCupLiq_ = tesoreria.ConsultarDetalleTarjetas(filtros, EsPresupuesto, false);
                    dtCupLiq_.Columns.Add("CantCupones", Type.GetType("System.Int32"));
                }
                return dtCupLiq_;
            }
            // With an entry number, the coupons already liquidated in that entry are queried on
            // every call, replacing the cache.
            BE_Tesoreria.BETesoreria tesoreriaLiq = new BE_Tesoreria.BETesoreria(EN);
            dtCupLiq_ = tesoreriaLiq.ConsultarCuponesLiquidados(nAsi);
            return dtCupLiq_;
        }

        public DataTable DtInfoPerIBR { get; set; }
        public DataTable DtInfoPerMun { get; set; }

        public DataTable DtDetImp(int asiento = 0, DataTable dtDetIm = null)
        {

            if (dtDetIm != null)
            {
                dtDetImp_ = dtDetIm;
                return dtDetImp_;
            }
            // With no entry, the query runs only when nothing is cached and takes the voucher
            // type; a nonzero entry always reloads from that entry. AcceptChanges leaves the
            // loaded rows Unchanged.
            if (dtDetImp_ == null || asiento != 0)
            {
                string consulta;
                if (asiento == 0)
                {
                    consulta = BE_Queries.SQL_DevDatoDetImp;
                    EN.DB.AddParameter("@TIPO_", Com.TIPO_);
                }
                else
                {
                    consulta = BE_Queries.SQL_DevDatoDetImp2;
                    EN.DB.AddParameter("@NROASI", asiento);
                }
                dtDetImp_ = EN.Query(consulta);
                if (dtDetImp_ != null)
                {
                    dtDetImp_.TableName = "DETIMP";
                    dtDetImp_.AcceptChanges();
                }
            }
            return dtDetImp_;
        }

        public string UseCase { get; set; }
        public int NroCtaCte
        {
            get
            {
                // Every read re-validates Cta against Cab.CTACTE_.
                Cta.NUMINT_ = Cab.CTACTE_;
                Cta.Validar();
                return Cab.CTACTE_;
            }
            set
            {
                Cab.CTACTE_ = value;
                Cta.NUMINT_ = value;
                if (!Cta.Validar())
                {
                    Cta.NOMBRE_ = "";
                    Cta.DOMICI_ = "";
                }
                // While the header has no titular, the account is also made its titular through
                // NroCtaCteTit, and the account's locality is loaded for DomicilioCompleto.
                if (Cab.NUMTIT_ == 0)
                {
                    NroCtaCteTit = value;
                    Locali.NUMERO_ = Cta.LOCALI_;
                    Locali.Validar();
                }
                YaDevolviSaldo = false;
                YaDevolviSaldoCheques = false;
            }
        }
        public CENTROS_COSTO CEN
        {
            get
            {
                if (cen_ == null)
                {
                    cen_ = new CENTROS_COSTO(EN);
                }
                return cen_;
            }
            set
            {
                cen_ = value;
            }
        }

        public decimal Recargo { get; set; }
        public decimal Descuento { get; set; }
        public string ReporteCancelatorio
        {
            get
            {
                // The style record is reloaded only when AuxCom has a positive style that differs
                // from the one already loaded. Otherwise the loaded report is returned as is.
                if ((AuxCom.Estilo > 0) && (AuxCom.Est.NUMERO_ != AuxCom.Estilo))
                {
                    AuxCom.Est.NUMERO_ = AuxCom.Estilo;
                    AuxCom.Est.Validar();
                }
                return AuxCom.Est.RPTXML_;
            }
        }

        public Int16 EstiloCancelatorio
        {
            get
            {
                // Falls back to the series style (Tal) when AuxCom is generated or its voucher
                // style is -1 or 0. Otherwise the voucher's own style is used.
                if ((AuxCom.EsGenerado) || (AuxCom.Com.ESTILO_ == -1) || (AuxCom.Com.ESTILO_ == 0))
                {
                    return AuxCom.Tal.ESTILO_;
                }
                else
                {
                    return AuxCom.Com.ESTILO_;
                }
            }
        }
        public void CambioMoneda(int id, DateTime fec = new DateTime())
        {
            // A date left at its default means the current local date and time.
            if (fec.Equals(default(DateTime)))
            {
                fec = DateTime.Now;
            }
            Mon.NUMERO_ = Comunes.FuncionesComunes.NNInt16(id);
            // The rate and the currency are written into the header only when the currency number
            // validates. For an unknown id, Cab keeps its previous currency and rate.
            if (Mon.Validar())
            {
                Cab.TASA_ = TesoreriaHelper.ObtenerTasa(id, 1, fec);
                Cab.MONEDA_ = Comunes.FuncionesComunes.NNInt16(id);
            }
        }

    }
}
