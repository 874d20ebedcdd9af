/*
 * Turns a voucher whose header is a MOVNOCONTABLES record into a priced, validated and saved
 * document, building on BEComprobantes for its configuration flags, code, number and currency. The
 * lines live in one DataTable (DtDet), and composed articles keep their children in
 * DsComposiciones as one table per parent. Lines arrive through SetearDatos/DtDet, PasarReglas,
 * AddArt, the cart methods, ImportFromCon or the order import. SetArticulo and CalcSubTot then
 * fill each line's prices, CalcTot sums them into Cab, and Validar checks everything and
 * recalculates. Grabar, ModificarNoAplicado, ModificarAplicado and Eliminar write inside one
 * database transaction and roll back on any exception. Many queries take parameters queued earlier
 * on the shared EN.DB through AddParameter, so the order of these calls matters.
 */
using SylaVel;
using Comunes;
using Dapper;
using SqlKata.Compilers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using UtilData;
using static Comunes.FuncionesComunes;
using static Comunes.MyLogger;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BE_Comprobantes
{
    /// <summary>
    /// Most behavior switches on inherited flags such as SolapaHijos, MuestraColumnaEnUnidad,
    /// PasaCeroPorRegla, ConTransportes, PideObra or TieneCAE. The inherited Codigo, PtoVta, Numero
    /// and Letra values build the voucher number.
    /// </summary>
    public class BEComproNoCon : BEComprobantes
    {

        /// <summary>
        /// When non-zero, Grabar deletes the voucher with this internal number inside its
        /// transaction and then inserts a new header. An edit saved this way is therefore a delete
        /// followed by an insert. SetearDatos sets it when a voucher is reopened without a new
        /// code.
        /// </summary>
        public int ModificandoID;
        /// <summary>
        /// Rounding remainder left by CalcTot: the total rounded to two decimals minus the
        /// unrounded sum. For example, a sum of 100.004 is stored as 100.00 and leaves -0.004 here.
        /// </summary>
        public decimal difRedo;
        private MOVNOCONTABLES Cab_;
        private CUENTAS Cuenta_;
        private REGIVA RegIVA_;

        private VENDEDORES Ven_;
        private LISTAPRECIOS LisPre_;
        /// <summary>
        /// Backing table of DtDet. GrabarDetalle and ModificarNoAplicado can replace it with a copy
        /// sorted by SC, so outside references to the old table no longer see the lines that are
        /// saved.
        /// </summary>
        private DataTable dtDet_;
        /// <summary>
        /// Cache for GetReglas. It is rebuilt only when it is still null or when a caller passes
        /// Refrescar.
        /// </summary>
        private DataTable dtReglas_;
        private BE_Stock.BEStock StockHelper_;
        private BE_Tesoreria.BETesoreria TesoreriaHelper_;
        private MOVTRANSPORTE MovTran_;
        private MOVNOCON_DOMICILIOS MovDomicilio_;
        private MOVOBRAS MovObra_;
        /// <summary>
        /// Cache flags and values for Saldo and ChequesPendientes. Only the first call queries the
        /// database. The NroCuenta setter clears both flags, so changing the account forces a new
        /// query.
        /// </summary>
        private bool YaDevolviSaldo;
        private decimal SaldoActual;
        private decimal SaldoActualCheques;
        private bool YaDevolviSaldoCheques;
        private LOCALIDADES Loca_;
        /// <summary>
        /// Scratch voucher used by PasarReglas to read the settings of each rule's origin voucher
        /// code, such as AlRecalcularNoTocarDtos.
        /// </summary>
        private BEComprobantes AuxCom;
        /// <summary>
        /// Highest NUMPAD handed out to a composed parent. SetComposicion increments it for a new
        /// parent, and DtDet recomputes it from the loaded lines.
        /// </summary>
        private int idProxComp_;
        /// <summary>
        /// Holds one table per composed parent line, named "COM_" plus that line's NUMPAD.
        /// GrabarDetalle, ModificarNoAplicado and SetArticulo look the tables up by that name.
        /// </summary>
        private DataSet dsComposiciones_;
        /// <summary>
        /// Guards SubscribeToEvents so the Reset and CambiaCodigo handlers are attached only once
        /// per instance.
        /// </summary>
        private bool EventsSubscribed;
        /// <summary>
        /// Raised with a code and a text when the fiscal helper reports a warning or an error
        /// through HayErrorFiscal, and with ConstantesDB.Ninguno and the exception message when
        /// Grabar fails.
        /// </summary>
        public event HayEventoEventHandler HayEvento;

        public delegate void HayEventoEventHandler(string cod, string descri);
        /// <summary>
        /// Subscribes to the base events during construction, so a Reset clears the cached header,
        /// account, lines and vendor, and a code change is copied into Cab.COMPRO_.
        /// </summary>
        public BEComproNoCon(SylaVel.Entorno EN) : base(EN)
        {
            SubscribeToEvents();
        }
        /// <summary>
        /// Rows of delivery notes picked for acceptance. AceptarRemitosCarnicos reads their IDADN,
        /// ELIGE and firmado columns when AceptaRemitoCarnico is set.
        /// </summary>
        public DataTable DtRemCar { get; set; }

        /// <summary>
        /// Created on first use. It supplies the exchange rates (ObtenerTasa) used when prices,
        /// compositions or the header change currency.
        /// </summary>
        public BE_Tesoreria.BETesoreria TesoreriaHelper
        {
            get
            {
                if (TesoreriaHelper_ == null)
                    TesoreriaHelper_ = new BE_Tesoreria.BETesoreria(EN);
                return TesoreriaHelper_;
            }
        }
        public MOVTRANSPORTE MovTran
        {
            get
            {
                if (MovTran_ == null)
                    MovTran_ = new MOVTRANSPORTE(EN);
                return MovTran_;
            }
        }

        public MOVNOCON_DOMICILIOS MovDomicilio
        {
            get
            {
                if (MovDomicilio_ == null)
                    MovDomicilio_ = new MOVNOCON_DOMICILIOS(EN);
                return MovDomicilio_;
            }
        }

        public MOVOBRAS MovObra
        {
            get
            {
                if (MovObra_ == null)
                    MovObra_ = new MOVOBRAS(EN);
                return MovObra_;
            }
        }
        /// <summary>
        /// Lets Validar accept a voucher that has PideObra set but no work number (NUMOBR_ of zero
        /// or less).
        /// </summary>
        public bool PermiteGrabarSinObra { get; set; }

        public BE_Stock.BEStock StockHelper
        {
            get
            {
                if (StockHelper_ == null)
                    StockHelper_ = new BE_Stock.BEStock(EN);
                return StockHelper_;
            }
        }

        /// <summary>
        /// Chooses the default price list according to CampoCtaParaListaPorDefecto. The value 0
        /// returns 0, 1 reads the account's NUMER1_, and any other value reads NUMER2_.
        /// </summary>
        public Int16 ListaXDefecto
        {
            get
            {
                switch (CampoCtaParaListaPorDefecto)
                {
                    case 0:
                        return 0; //Categoria
                    case 1:
                        return NNInt16(Cuenta.NUMER1_);
                    default:
                        return NNInt16(Cuenta.NUMER2_);
                }
            }
        }

        /// <summary>
        /// The first GetReglas call refreshes the rules for IDComproRegla. The second call returns
        /// that same cached table, so the row count refers to the refreshed rules.
        /// </summary>
        public bool HayReglasParaAplicar(int IDComproRegla = 0)
        {
            return (GetReglas(true, IDComproRegla) != null && GetReglas().Rows.Count > 0);
        }

        /// <summary>
        /// Needs both conditions: the account's VAT regime is 3 and the upper-cased account name
        /// contains the consumer constant. The single &amp; evaluates both sides.
        /// </summary>
        public bool EsConsumidorFinal
        {
            get
            {
                return Cuenta.REGIVA_ == 3 & Cuenta.NOMBRE_.ToUpper().Contains(ConstantesGenerales.consumidorFinal);
            }
        }

        /// <summary>
        /// CanLineas and the other Can* totals are filled only by CalcTot. They count lines with a
        /// non-zero quantity and a non-empty article code.
        /// </summary>
        public int CanLineas { get; private set; }

        public decimal CanArticulos { get; private set; }

        /// <summary>
        /// Set by CalcularRentabilidadGlobal. It stays 0 when that method finds no sales lines or
        /// when either of its totals is zero.
        /// </summary>
        public decimal Rentabilidad { get; private set; }

        public decimal CanBultos { get; private set; }
        public decimal CanKilos { get; private set; }
        public decimal CanCajas { get; private set; }

        /// <summary>
        /// Accumulated by CalcTot as PESO times quantity over the counted lines. For example, two
        /// lines of 1.5 kg × 4 and 2 kg × 1 give 8.
        /// </summary>
        public decimal TotalPeso { get; set; }
        /// <summary>
        /// Returns the accounting entry linked to this voucher's code and number. Reading
        /// NroComGraba also rewrites Cab.NROCOM_. For purchases the account is added as a filter,
        /// and 0 is returned when no account is set.
        /// </summary>
        public int NroAsiento
        {
            get
            {
                if (string.IsNullOrEmpty(Codigo) || string.IsNullOrEmpty(NroComGraba)) return 0;
                EN.DB.AddParameter(ConstantesDB.Columna_COMPRO_, Codigo);
                EN.DB.AddParameter(ConstantesDB.Columna_NROCOM_, NroComGraba);
                if (EsCompras)
                {
                    if (Cab.CTACTE_ == 0) return 0;
                    EN.DB.AddParameter(ConstantesDB.Columna_CTACTE_, Cab.CTACTE_);
                    return EN.GetNumber(Queries.BuscoAsiCPPorCuentaAndNro);
                }
                else
                    return EN.GetNumber(Queries.MOVCONTABLES_BUSCAR_ASIENTE_POR_COMPRO_X_NROCOM);
            }
        }

        /// <summary>
        /// Builds the stored number as point of sale, then number, then upper-cased letter, using
        /// the ConstantesDB formats. The result is written into Cab.NROCOM_ every time it is read.
        /// </summary>
        public string NroComGraba
        {
            get
            {
                // Toma y arma el NroCom desde el PtoVta, Nro y Letra
                Cab.NROCOM_ = PtoVta.ToString(ConstantesDB.Ceros) + Numero.ToString(ConstantesDB.PrefijoTamañoTabla) + Letra.Trim().ToUpper();
                return Cab.NROCOM_;
            }
            // Only a 13-character value is accepted: 4 characters of point of sale, 8 of number,
            // then the letter. For example, "0003" + "00001234" + "B" gives PtoVta 3, Numero 1234
            // and letter B. Any other length leaves every field as it was.
            set
            {
                // Toma y arma el PtoVta, Nro y Letra desde el NroCom
                if (value.Length == 13)
                {
                    PtoVta = NNInt16(Left(value, 4));
                    Numero = NNInt32(value.Substring(4, 8));
                    Letra = Right(value, 1);
                    Cab.NROCOM_ = value;
                }
            }
        }
        /// <summary>
        /// RegIVA, LisPre, Cuenta and Loca are created lazily. Setting one to null makes the next
        /// read create a fresh, empty instance.
        /// </summary>
        public REGIVA RegIVA
        {
            get
            {
                if (RegIVA_ == null)
                    RegIVA_ = new REGIVA(EN);
                return RegIVA_;
            }
            set { RegIVA_ = value; }
        }

        public LISTAPRECIOS LisPre
        {
            get
            {
                if (LisPre_ == null)
                    LisPre_ = new LISTAPRECIOS(EN);
                return LisPre_;
            }
            set { LisPre_ = value; }
        }

        public CUENTAS Cuenta
        {
            get
            {
                if (Cuenta_ == null)
                    Cuenta_ = new CUENTAS(EN);
                return Cuenta_;
            }
            set { Cuenta_ = value; }
        }

        public LOCALIDADES Loca
        {
            get
            {
                if (Loca_ == null)
                    Loca_ = new LOCALIDADES(EN);
                return Loca_;
            }
            set { Loca_ = value; }
        }

        /// <summary>
        /// Uses Loca as last validated. The NroCuenta setter loads it from the account's locality,
        /// so the text matches the account only after that setter has run.
        /// </summary>
        public string DomicilioCompleto
        {
            get
            {
                return Cuenta.DOMICI_.Trim() + ConstantesDB.DomicilioCompletoSeparador + Cuenta.BARRIO_.Trim() + ConstantesDB.DomicilioCompletoSeparador + Loca.NOMBRE_.Trim();
            }
        }

        /// <summary>
        /// If the header's account changed behind the cached Cuenta, for example when Cab was
        /// replaced, the account is reloaded before the number is returned.
        /// </summary>
        public int NroCuenta
        {
            get
            {
                if (Cuenta.NUMINT_ != Cab.CTACTE_)
                {
                    Cuenta.NUMINT_ = Cab.CTACTE_;
                    Cuenta.Validar();
                }
                return Cab.CTACTE_;
            }
            // An account that fails validation drops the cached Cuenta and sets Cab.CTACTE_ to 0,
            // which callers such as the order import check. A valid account also loads its
            // locality.
            set
            {
                Cuenta.NUMINT_ = value;
                if (!Cuenta.Validar())
                {
                    Cuenta_ = null;
                    Cab.CTACTE_ = 0;
                }
                else
                {
                    Cab.CTACTE_ = value;
                    Loca.NUMERO_ = Cuenta.LOCALI_;
                    Loca.Validar();
                }
                // The balance and cheque caches belong to one account, so they are cleared
                // whenever the account is set.
                YaDevolviSaldo = false;
                YaDevolviSaldoCheques = false;
            }
        }

        /// <summary>
        /// A newly created header starts with the server date as FECHA_, so a voucher built from
        /// scratch defaults to today.
        /// </summary>
        public MOVNOCONTABLES Cab
        {
            get
            {
                if (Cab_ == null)
                {
                    Cab_ = new MOVNOCONTABLES(EN) { FECHA_ = EN.FechaServer() };
                }
                return Cab_;
            }
            set { Cab_ = value; }
        }

        /// <summary>
        /// Has three modes. Passing dtDetalle replaces the lines. With nInt 0, the first call
        /// builds an empty table with the detail query's columns and later calls return the cached
        /// table. A non-zero nInt reloads that voucher's lines and rebuilds its compositions.
        /// NoAplica keeps the base query even when nInt is set.
        /// </summary>
        public DataTable DtDet(int nInt = 0, bool NoAplica = false, DataTable dtDetalle = null)
        {
            if (dtDetalle != null)
            {
                dtDet_ = dtDetalle;
                return dtDet_;
            }
            if (dtDet_ == null || nInt != 0)
            {
                string Consulta;
                if (nInt == 0 || NoAplica)
                    Consulta = Queries.DETMOVNOCONTABLES;
                else
                    Consulta = Queries.GetDetConsultaNuevoNumero;
                // Adds one fragment per column of the line entity to the query text, skipping
                // NUMINT_, the empty-named column and DOS. The text is then closed with
                // DETMOVNOCONTABLES_LAST.
                var Det = new DETMOVNOCONART(EN);
                foreach (DataColumn Col in Det.Columns)
                {
                    if (Col.ColumnName != ConstantesDB.NUMINT_ && Col.ColumnName != ConstantesDB.SeaVacioWhere && Col.ColumnName != "DOS")
                        Consulta = Consulta + ConstantesDB.PuntoYComa + Col.ColumnName + ConstantesDB.Igual;
                }
                Consulta += Queries.DETMOVNOCONTABLES_LAST;
                // These two parameters, and COMPRO when nInt is set, are queued on the shared
                // EN.DB and are consumed by the EN.Query call below.
                EN.DB.AddParameter(ConstantesDB.Columna_MEJORPRECIO_, MuestraColumnaEnUnidad);
                EN.DB.AddParameter(ConstantesDB.Columna_FECHA_, Cab.FECHA_);
                if (nInt != 0)
                {
                    Consulta += Queries.WhereNumero;
                    EN.DB.AddParameter(ConstantesDB.Columna_COMPRO_, nInt);
                }
                dtDet_ = EN.Query(Consulta);
                // With nInt 0 only the column layout is needed, so the fetched rows are dropped.
                if (nInt == 0)
                {
                    dtDet_.Rows.Clear();
                }
                else
                {
                    DataRow dr;
                    // Walks the rows backward so that removing a row does not shift rows not yet
                    // visited. Each printable, non-editable, non-composed line with a discount is
                    // folded into the line before it.
                    for (int i = dtDet_.Rows.Count - 1; i >= 0; i += -1)
                    {
                        dr = dtDet_.Rows[i];
                        if (i > 0)
                        {
                            DataRow drAnt = dtDet_.Rows[i - 1];
                            // For example, a previous line with BONIFI 5 followed by such a
                            // discount line with BONIFI 10 becomes BONIFI 15 with PORDESCLP 10. It
                            // also takes the discount line's LINOCON text and IMPRESION 1, and the
                            // discount line is removed.
                            if (NNBoolean(dr[ConstantesDB.ESIMPRIMIBLE_]) && !NNBoolean(dr[ConstantesDB.EDITABLE_]) && NNInt32(dr[ConstantesDB.NUMPAD]) == 0 && NNDecimal(dr[ConstantesDB.BONIFI]) != 0)
                            {
                                decimal dto = NNDecimal(dr[ConstantesDB.BONIFI]);
                                drAnt[ConstantesDB.PORDESCLP] = dto;
                                drAnt[ConstantesDB.BONIFI] = NNDecimal(drAnt[ConstantesDB.BONIFI]) + dto;
                                drAnt[ConstantesDB.PORDESREAL] = NNString(dr["LINOCON"]);
                                drAnt[ConstantesDB.IMPRESION] = 1;
                                dtDet_.Rows.Remove(dr);
                            }
                        }
                    }
                    // Commits the removals so they are not left as pending deletions in the table.
                    dtDet_.AcceptChanges();
                    // The composition tables are rebuilt from the loaded rows, and the next
                    // composition id restarts from the highest NUMPAD found.
                    DsComposiciones.Tables.Clear();
                    idProxComp_ = 0; // aca vuelvo a inicializar el id de las composiciones
                    for (int i = dtDet_.Rows.Count - 1; i >= 0; i += -1)
                    {
                        dr = dtDet_.Rows[i];
                        idProxComp_ = Math.Max(idProxComp_, NNInt32(dr[ConstantesDB.NUMPAD])); // busco el id de sesion mas alto para asignar al proximo Id de las futuras composiciones
                        // A line with a NUMPAD that is not editable is a composed parent and
                        // becomes read-only. An editable line with a NUMPAD is a child: it moves
                        // into its parent's COM_ table and leaves the detail.
                        if (NNInt32(dr[ConstantesDB.NUMPAD]) != 0 && !NNBoolean(dr[ConstantesDB.EDITABLE_]))
                            dr[ConstantesDB.SOLOLECTURA] = true;
                        if (NNBoolean(dr[ConstantesDB.EDITABLE_]) && NNInt32(dr[ConstantesDB.NUMPAD]) != 0)
                        {
                            if (!DsComposiciones.Tables.Contains("COM_" + NNInt32(dr[ConstantesDB.NUMPAD]).ToString()))
                            {
                                // The first child of a parent creates that parent's table with the
                                // composition layout (an empty filter) and names it "COM_" plus
                                // the NUMPAD.
                                StockHelper.DtComp = StockHelper.ConsultarComposicion(ConstantesDB.SeaVacioWhere);
                                StockHelper.DtComp.TableName = "COM_" + NNInt32(dr[ConstantesDB.NUMPAD]).ToString();
                                DsComposiciones.Tables.Add(StockHelper.DtComp);
                            }
                            DataRow rHijoX = DsComposiciones.Tables["COM_" + NNInt32(dr[ConstantesDB.NUMPAD]).ToString()].NewRow();
                            rHijoX[ConstantesDB.DESCRIAUX_] = dr[ConstantesDB.DESCRIAUX_];
                            rHijoX[ConstantesDB.VALADI] = dr[ConstantesDB.VALADI];
                            rHijoX[ConstantesDB.KILOS] = dr[ConstantesDB.PRECIO];
                            rHijoX[ConstantesDB.PRECIOINI] = dr[ConstantesDB.PRECIO];
                            // The child's stored price goes to both KILOS and PRECIOINI. Its
                            // quantity changes sign when SignoHijosOpuesto is set and is also kept
                            // in COSREPHIJO, which is later turned into a per-unit quantity.
                            decimal cantHijoX = SignoHijosOpuesto ? -NNDecimal(dr[ConstantesDB.CANTI]) : NNDecimal(dr[ConstantesDB.CANTI]);
                            rHijoX[ConstantesDB.CANTI] = cantHijoX;
                            rHijoX[ConstantesDB.INTER] = dr[ConstantesDB.INTER];
                            rHijoX["COSREPHIJO"] = cantHijoX;
                            DsComposiciones.Tables["COM_" + NNInt32(dr[ConstantesDB.NUMPAD]).ToString()].Rows.Add(rHijoX);
                            dtDet_.Rows.Remove(dr);
                        }
                    }
                    dtDet_.AcceptChanges();
                    #region "Como tengo las composiciones, ahora quiero repartir las cantidades de los articulos padre que no se puedan evaluar"
                    // Children hold total quantities, so for each read-only parent with a non-zero
                    // quantity they are divided by the parent's quantity. For example, a child
                    // total of 6 under a parent quantity of 3 becomes 2 per parent unit.
                    foreach (DataRow drPadre in dtDet_.Rows)
                    {
                        string Key = "COM_" + NNInt32(drPadre[ConstantesDB.NUMPAD]).ToString();
                        decimal CantPadre = NNDecimal(drPadre[ConstantesDB.CANTI]);
                        if (NNBoolean(drPadre[ConstantesDB.SOLOLECTURA]) && CantPadre != 0 && DsComposiciones.Tables.Contains(Key))
                        {
                            foreach (DataRow drHijo in DsComposiciones.Tables[Key].Rows)
                            {
                                drHijo[ConstantesDB.CANTI] = (NNDecimal(drHijo["COSREPHIJO"]) / CantPadre);
                            }
                        }
                    }
                    #endregion
                    foreach (DataRow dete in dtDet_.Rows)
                    {
                        // Marks each reloaded line as Added, so later saving and editing treat it
                        // as a new line of this voucher.
                        dete.SetAdded();
                        if (Cab.MONEDA_ != 1)
                        {

                            // In a foreign currency with a non-zero rate, the stored base-currency
                            // prices are converted back. For example, a PRECIOAUX of 1000 at TASA
                            // 200 gives a PRECIOINI of 5. CalcSubTot then recomputes the line.
                            if (Cab.TASA_ != 0)
                            {
                                dete[ConstantesDB.PRECIOINI] = NNDecimal(dete[ConstantesDB.PRECIOAUX]) / Cab.TASA_;
                                dete[ConstantesDB.PRECIOSINIVA] = NNDecimal(dete[ConstantesDB.PRECIO2]) / Cab.TASA_;
                            }
                        }
                        CalcSubTot(dete);
                    }
                }
            }
            return dtDet_;
        }

        public string UseCase { get; set; }
        public VENDEDORES Ven
        {
            get
            {
                if (Ven_ == null)
                    Ven_ = new VENDEDORES(EN);
                return Ven_;
            }
            set { Ven_ = value; }
        }

        /// <summary>
        /// Returns true only when the limit LIMCTA_ is non-zero and balance, pending cheques,
        /// pending orders and this voucher's total together exceed it. The voucher type must also
        /// be 1 or 2. For example, 800 + 100 + 50 + 100 = 1050 against a limit of 1000 gives true.
        /// </summary>
        public bool LimiteCuentaSuperado()
        {
            bool Retorno = false;
            try
            {
                // Saldo and ChequesPendientes return cached values after their first call for the
                // account, so the date and filter arguments here only matter on that first call.
                if ((Saldo(DateTime.Now, -2) + ChequesPendientes(2, 0, -2, -2) + PedidosPendientesDeFacturar() + Cab.TOTAL_) > Cuenta.LIMCTA_ && Cuenta.LIMCTA_ != 0)
                {
                    // Solo verifico cuando venta o compras
                    if (Com.TIPO_ == 1 || Com.TIPO_ == 2)
                        Retorno = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is wrapped in a new exception with the Is391 message, and the
                // original exception is kept as its inner exception.
                throw new Exception(ConstantesMensajes.Is391, ex);
            }


            return Retorno;
        }

        /// <summary>
        /// Returns 0 unless the REMITOSPENDIENTESDEFACTURAR setting exists and its BOOLE2_ is on.
        /// Any exception while reading it also yields 0.
        /// </summary>
        public decimal PedidosPendientesDeFacturar()
        {
            decimal pedPendientes = 0; //Devuelvo 0 por si no se configura 
            try
            {
                // Si falta algun comprobante de la configuracion, siempre devuelve 0
                if (EN.PH.Setear(ConstantesGenerales.REMITOSPENDIENTESDEFACTURAR) && EN.PH.BOOLE2_)
                {
                    // Four voucher codes come from NUMER1_, NUMER2_, TEXTO1_ and TEXTO2_ and are
                    // formatted into the pending-orders query. The MEMO fields are converted but
                    // their results are not used.
                    short comPedCli = NNInt16(EN.PH.NUMER1_);
                    short comPre = NNInt16(EN.PH.NUMER2_);

                    short comPedc = NNInt16(EN.PH.TEXTO1_);
                    short comFac = NNInt16(EN.PH.TEXTO2_);
                    NNInt16(EN.PH.MEMO1_);
                    NNInt16(EN.PH.MEMO2_);
                    string SQL = string.Format(Queries.Select_PedidosPendientes, comPedCli, comPre, comPedc, comFac);
                    // Clears every parameter queued earlier, so only the account parameter reaches
                    // this query.
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter<int>(ConstantesDB.Columna_CUENTA, Cab.CTACTE_);
                    pedPendientes = EN.DB.GetDecimal(SQL);
                }
            }
            catch
            {
            }
            return pedPendientes;
        }

        /// <summary>
        /// Computed once per account and then served from SaldoActualCheques until the NroCuenta
        /// setter clears the flag. It filters by Cuenta.NUMINT_. A NumPre or NumTer of -2 leaves
        /// the matching filter fragment out.
        /// </summary>
        public decimal ChequesPendientes(int NumDias = 2, int NumEst = 0, int NumPre = -2, int NumTer = -2)
        {
            if (!YaDevolviSaldoCheques)
            {
                string SQL = Queries.GetChequesPendientes() + NNString(NumPre != -2 ? ConstantesDB.DesdeTodos : ConstantesDB.SinDefinir) + ConstantesDB.HastaTodos + NNString(NumTer == -2 ? NNString(ConstantesDB.SinDefinir) : ConstantesDB.DebeEstarEn);
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, Cuenta.NUMINT_);
                EN.DB.AddParameter<int>("@NUMDIA1", NumDias);
                EN.DB.AddParameter<int>("@NUMDIA2", NumEst);
                EN.DB.AddParameter<int>("@NUMEST1", NumPre);
                EN.DB.AddParameter<int>("@NUMEST2", NumTer);
                SaldoActualCheques = EN.DB.GetDecimal(SQL);
                YaDevolviSaldoCheques = true;
            }
            return SaldoActualCheques;
        }

        /// <summary>
        /// Computed once per account and then cached, so later calls return the first result even
        /// with other arguments. The default date leaves out the date filter, and an nPre of -2
        /// leaves out the pre filter. GetSaldo runs the same query without caching.
        /// </summary>
        public decimal Saldo(DateTime fecha = default(DateTime), int nPre = -2)
        {
            if (!YaDevolviSaldo)
            {
                string SQL = Queries.GetSaldo() + (object.Equals(fecha, default(DateTime)) ? ConstantesDB.SinDefinir : ConstantesDB.DesdeFecha).ToString() + (nPre != -2 ? ConstantesDB.DebeExistir : ConstantesDB.SinDefinir).ToString();
                EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, Cab.CTACTE_);
                if (!object.Equals(fecha, default(DateTime)))
                {
                    EN.DB.AddParameter<DateTime>(ConstantesDB.Columna_FECHA_, fecha);
                }
                if (nPre != -2)
                {
                    EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT_CTACTE, nPre);
                }
                SaldoActual = EN.DB.GetDecimal(SQL);
                YaDevolviSaldo = true;
            }

            return SaldoActual;
        }

        /// <summary>
        /// Attaches an image to a saved voucher, so Cab.NUMINT_ must already be set. It first
        /// creates the image type if missing, labelled "Firma Rec" when Tipo is above 3 and "Firma
        /// Ent" otherwise.
        /// </summary>
        public void AgregarImagen(byte[] img, Int16 Tipo = 3)
        {
            try
            {
                TIPOIMAGENES Tip = new TIPOIMAGENES(EN) { NUMERO_ = Tipo };
                if (!Tip.YaExiste())
                {
                    if (Tipo > 3)
                        Tip.NOMBRE_ = "Firma Rec";
                    else
                        Tip.NOMBRE_ = "Firma Ent";
                    Tip.Agregar();
                }

                // The name and original path are built the same way from the code, displayed
                // number, internal number and NRODES_. The link row is added only if the image
                // insert succeeds, and errors are logged rather than thrown.
                IMAGENES Img = new IMAGENES(EN) { IMAGEN_ = img, NUMERO_ = 0, NOMBRE_ = Cab.COMPRO_ + ConstantesDB.prefijoNombreArchvio + NroComMostrar + ConstantesDB.Muestroallado + Cab.NUMINT_.ToString() + ConstantesDB.prefijoNombreHasta + Cab.NRODES_.Trim(), PATORI_ = Cab.COMPRO_ + ConstantesDB.prefijoNombreArchvio + NroComMostrar + ConstantesDB.Muestroallado + Cab.NUMINT_.ToString() + ConstantesDB.prefijoNombreHasta + Cab.NRODES_.Trim(), TIPO_ = Tipo };
                if (Img.Agregar())
                {
                    new IMG_MOVNOCONTA(EN) { IMAGEN_ = Img.NUMERO_, NCONTA_ = Cab.NUMINT_ }.Agregar();
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex, ConstantesDB.FileErrorComprobante + Cab.COMPRO_ + ConstantesDB.prefijoNombreArchvio + this.NroComGraba);
            }
        }
        // Toma una tabla como parametro que saca de dsReglas y me pasa sus detalles
        public void PasarReglas(DataTable dt_Reglas, bool AplicaTodo = false, IEnumerable<string> origenesMarcados = null)
        {
            // Rebuilds the lines and observations from the rule table. Each rule with a non-zero
            // quantity becomes a line, and so does a zero-quantity rule whose origin is in
            // reglasPasan. The header settings are taken from the first rule that passes.
            DtDet(0).Rows.Clear();
            Cab.OBSERV_ = ConstantesDB.SeaVacioWhere;
            List<string> comprobantesNumeroAgregados = new List<string>();
            // True when GetDiscrIVA is false. When it is false, the tax rate is added to the rule
            // price before it becomes the line price.
            bool EsDiscrimiaIVA = !this.GetDiscrIVA();
            int orden = 1;
            AuxCom = new BEComprobantes(EN);
            // Cuando PasaCeroPorRegla está activa, las lineas sin Aplica pero marcadas como a mostrar
            // tambien pasan al comprobante.
            HashSet<string> reglasPasan = (PasaCeroPorRegla && !AplicaTodo) ? OrigenesQuePasan(dt_Reglas, origenesMarcados) : null;
            // reglasPasan is built only when PasaCeroPorRegla is on and AplicaTodo is off.
            // Otherwise it is null and zero-quantity rules are skipped.
            foreach (DataRow DrRegla in dt_Reglas.Rows)
            {
                // The transferable quantity is rounded to four decimals. With AplicaTodo, the
                // user-edited EDITABLE_ value replaces it.
                decimal cant = Math.Round(NNDecimal(DrRegla[ConstantesDB.EXISTRANS]), 4);
                // si estoy aplicando todo hace uso de la cantidad editable
                if (AplicaTodo)
                {
                    cant = NNDecimal(DrRegla[ConstantesDB.EDITABLE_]);
                }

                if (cant != 0 || (reglasPasan != null && reglasPasan.Contains(ClaveOrigenRegla(DrRegla))))
                {
                    // This block runs only for the first rule that passes, so a later rule from
                    // another origin does not change the deposit, vendor, NRODES_, transport,
                    // discounts or cost center.
                    if (orden == 1)
                    {
                        if (MuestraDepositos)
                        {
                            Cab.DEPOSI_ = NNInt16(DrRegla[ConstantesDB.MDEPOSI]);
                        }
                        if (MuestraVendedor && !ConVendedorPorDefecto)
                        {
                            // The vendor, NRODES_ and transport data are read from the origin
                            // voucher whose internal number is in the rule's INTERNO.
                            Cab.VENDED_ = NNInt16(EN.DB.GetNumber(ConstantesDB.GetVendedorXComprobanteDeOrigen + NNInt32(DrRegla[ConstantesDB.INTERNO]).ToString()));
                        }
                        if (ConNroDespacho)
                        {
                            Cab.NRODES_ = NNString(EN.DB.GetString("Select NRODES from " + ConstantesDB.BuscoNRODESDelOnroOriginal + NNInt32(DrRegla[ConstantesDB.INTERNO]).ToString()));
                        }
                        if (ConTransportes)
                        {
                            MovTran.NUMTRA_ = NNInt32(EN.DB.GetNumber(ConstantesDB.GetBuscoSiTieneTransportexNumint + NNInt32(DrRegla[ConstantesDB.INTERNO]).ToString()));
                            MovTran.NUMCHO_ = NNInt16(EN.DB.GetNumber(ConstantesDB.Select_NUMCHO_Where_NUMERO + NNInt32(DrRegla[ConstantesDB.INTERNO]).ToString()));
                            MovTran.NUMVEH_ = NNInt16(EN.DB.GetNumber("Select NUMVEH from " + ConstantesDB.ProveedorTransporte + ConstantesDB.Where + ConstantesDB.NRO_ + NNInt32(DrRegla[ConstantesDB.INTERNO]).ToString()));
                        }
                        // General discounts are copied from the origin header when INTERNO is
                        // non-zero. Otherwise they come from the accounting entry number held in
                        // ATRASADOS.
                        if (PermiteDtosGenerales)
                        {
                            if (NNInt32(DrRegla[ConstantesDB.INTERNO]) != 0)
                            {
                                MOVNOCONTABLES Mov = new MOVNOCONTABLES(EN);
                                Mov.NUMINT_ = NNInt32(DrRegla[ConstantesDB.INTERNO]);
                                if (Mov.Validar())
                                {
                                    Cab.STRDES_ = Mov.STRDES_;
                                    Cab.PORDES_ = Mov.PORDES_;
                                }
                            }
                            else
                            {
                                MOVCONTABLES Mov = new MOVCONTABLES(EN);
                                Mov.ASIENT_ = NNInt32(DrRegla[ConstantesDB.ATRASADOS]);
                                if (Mov.Validar())
                                {
                                    Cab.STRDES_ = Mov.STRDES_;
                                    Cab.PORDES_ = Mov.PORDES_;
                                }
                            }
                        }

                        if (CenCosGral)
                        {
                            CentroDeCostoGral = NNInt16(DrRegla[ConstantesDB.CENCOS_]);
                        }
                    }
                    DataRow drw = DtDet().NewRow();
                    decimal impInt = NNDecimal(DrRegla[ConstantesDB.IMPUES]);
                    decimal preAux = Math.Round(NNDecimal(DrRegla[ConstantesDB.PRECIOAUX]), 6);
                    // When the rule's list currency differs from the header currency, the
                    // auxiliary price is converted at the current server-date rate. For example,
                    // 10 at a rate of 200 gives 2000.
                    if (NNInt16(DrRegla[ConstantesDB.LISPREAUX]) != Cab.MONEDA_)
                    {
                        decimal tasa = TesoreriaHelper.ObtenerTasa(NNInt16(DrRegla[ConstantesDB.LISPREAUX]), Cab.MONEDA_, EN.FechaServer());
                        preAux = preAux * tasa;
                    }
                    // When VAT is discriminated the line price is gross: for example, 100 with
                    // IMPUES 21 gives 121.00. Otherwise it stays at 100.
                    decimal pre = preAux;
                    if (!EsDiscrimiaIVA)
                    {
                        pre = Math.Round(preAux * (1 + (impInt / 100)), 6);
                    }
                    decimal prefinal = Math.Round(NNDecimal(DrRegla[ConstantesDB.INTER]), 6);
                    int nDescuen = NNInt32(DrRegla[ConstantesDB.DESCUEN]);
                    drw[ConstantesDB.NUMINT_] = 0;
                    drw[ConstantesDB.CANTI] = cant;
                    drw[ConstantesDB.CTRCOM_] = DrRegla[ConstantesDB.INTERNO];
                    drw[ConstantesDB.CODART] = DrRegla[ConstantesDB.RECURSO];
                    drw[ConstantesDB.DESCRI] = NNString(DrRegla[ConstantesDB.CONTAB]);
                    drw[ConstantesDB.DESCRIAUX] = NNString(DrRegla[ConstantesDB.DESCRIAUX]);
                    // SetArticulo loads article data into the new line and can change its quantity
                    // and prices. The rule values written after it, such as prices, list and
                    // discounts, therefore win.
                    SetArticulo(drw);
                    // SetArticulo may default a zero quantity to 1 or to the presentation amount
                    // (ConCantid1). Zero is put back so lines let through by PasaCeroPorRegla stay
                    // at zero.
                    if (cant == 0)
                    {
                        drw[ConstantesDB.CANTI] = 0;
                    }
                    drw[ConstantesDB.PUNTOR] = NNDecimal(DrRegla[ConstantesDB.PUNTOR]);
                    drw[ConstantesDB.COMPRO] = NNInt32(DrRegla[ConstantesDB.COMPROAUX]);
                    drw["FECHA"] = NNDate(DrRegla["FECHA"]);
                    drw[ConstantesDB.IMPUES] = impInt;
                    drw[ConstantesDB.TRESL] = NNString(DrRegla[ConstantesDB.TRESL]);
                    drw[ConstantesDB.SC] = orden;
                    // A DESCUEN of 0 is stored as 1.
                    if (nDescuen == 0)
                        nDescuen = 1;
                    drw[ConstantesDB.DESCUEN] = nDescuen;
                    drw[ConstantesDB.PRECIO2] = preAux;
                    drw[ConstantesDB.PRECIO] = pre;
                    drw[ConstantesDB.PRECIOINI] = prefinal;
                    drw[ConstantesDB.BONIFI] = NNString(DrRegla[ConstantesDB.BONIFI]);
                    // If the origin voucher's code is configured not to touch discounts on
                    // recalculation, the line is flagged NOTOCADTOS.
                    AuxCom.Codigo = NNString(DrRegla[ConstantesDB.PRESU]);
                    if (AuxCom.Com.CODIGO_ != ConstantesDB.SeaVacioWhere && AuxCom.AlRecalcularNoTocarDtos)
                    {
                        drw[ConstantesDB.NOTOCADTOS] = 1;
                    }
                    LisPre.NUMERO_ = NNInt16(DrRegla[ConstantesDB.LISPREAUX]);
                    LisPre.Validar();
                    drw[ConstantesDB.SELECCIONA] = LisPre.DESCRI_;
                    drw[ConstantesDB.PAR] = NNInt16(DrRegla["RECAR"]);
                    drw[ConstantesDB.LISPRE] = NNInt16(DrRegla[ConstantesDB.LISPREAUX]);
                    drw[ConstantesDB.TIPPRO] = NNInt16(DrRegla[ConstantesDB.TALLER]);
                    drw[ConstantesDB.CENCOS] = NNInt32(DrRegla["TIPREC"]);
                    drw["CONSER"] = NNInt16(DrRegla["ENRECS"]);
                    // When the rule's unit matches MuestraColumnaEnUnidad, the boxes equal the
                    // quantity and both KILOS and the quantity take the rule's PRECIO. Otherwise,
                    // for example, 3 boxes of 12 give COLOREO 36, KILOS 3 and a quantity of 36.
                    if (MuestraColumnaEnUnidad != 0)
                    {
                        if (NNInt32(DrRegla["MEJORPRECIO"]) == MuestraColumnaEnUnidad)
                        {
                            drw[ConstantesDB.COLOREO] = cant;
                            drw[ConstantesDB.KILOS] = NNDecimal(DrRegla["PRECIO"]);
                            drw[ConstantesDB.CANTI] = drw[ConstantesDB.KILOS];
                        }
                        else
                        {
                            drw[ConstantesDB.COLOREO] = cant * NNDecimal(DrRegla["CANTID"]);
                            drw[ConstantesDB.KILOS] = cant;
                            drw[ConstantesDB.CANTI] = drw[ConstantesDB.COLOREO];
                        }
                    }
                    CalcSubTot(drw);
                    DtDet().Rows.Add(drw);

                    // CNCM must hold at least eight characters. Characters 3 to 6 give the entry
                    // number and everything from position 8 the voucher number, and both appear in
                    // the observation reference.
                    int asient = NNInt32(NNString(DrRegla[ConstantesDB.CNCM]).Substring(3, 4));
                    int nroCOM = NNInt32(NNString(DrRegla[ConstantesDB.CNCM]).Substring(8));
                    string comproNumero = ConstantesDB.SeaVacioWhere;
                    // With NoPasarObservaPorRegla the reference leaves out the article, so lines
                    // from one origin produce a single reference. Otherwise the article is
                    // appended after the separator.
                    if (NoPasarObservaPorRegla)
                    {
                        comproNumero = NNString(DrRegla[ConstantesDB.PRESU]) + ConstantesDB.prefijoNombreArchvio + asient.ToString() + ConstantesDB.prefijoNombreArchvio + nroCOM.ToString();
                    }
                    else
                    {
                        comproNumero = NNString(DrRegla[ConstantesDB.PRESU]) + ConstantesDB.prefijoNombreArchvio + asient.ToString() + ConstantesDB.prefijoNombreArchvio + nroCOM.ToString() + ConstantesDB.SeparadorComprobante + NNString(DrRegla[ConstantesDB.RECURSO]) + ConstantesDB.ParentesisCierra;
                    }
                    // Each distinct reference is added to the observations only once, followed by
                    // the separator.
                    if (!comprobantesNumeroAgregados.Contains(comproNumero))
                    {
                        comprobantesNumeroAgregados.Add(comproNumero);
                        Cab.OBSERV_ = Cab.OBSERV_ + comproNumero + ConstantesDB.SeparadorComprobanteAndEspacios;

                    }
                    orden += 1;
                }
            }
            // Drops the last three characters, which removes the separator left after the final
            // reference.
            if (Cab.OBSERV_ != ConstantesDB.SeaVacioWhere)
            {
                Cab.OBSERV_ = Left(Cab.OBSERV_, Len(Cab.OBSERV_) - 3);
            }
        }

        /// <summary>
        /// Builds the key that identifies a rule's origin from its code, internal number and entry
        /// number.
        /// </summary>
        public static string ClaveOrigenRegla(DataRow dr)
        {
            return ClaveOrigenRegla(NNString(dr[ConstantesDB.PRESU]), NNInt32(dr[ConstantesDB.INTERNO]), NNInt32(dr[ConstantesDB.ATRASADOS]));
        }

        /// <summary>
        /// Trims the code and joins the three parts with "|". For example, a code "PED ", number
        /// 120 and entry 0 give "PED|120|0".
        /// </summary>
        public static string ClaveOrigenRegla(string compro, int numero, int asient)
        {
            return NNString(compro).Trim() + "|" + numero.ToString() + "|" + asient.ToString();
        }

        // Cuando PasaCeroPorRegla está activa, arma el conjunto de comprobantes de origen que pasan al documento:
        // los que tienen la regla Aplica marcada y los que se marcaron explicitamente a mostrar.
        public HashSet<string> OrigenesQuePasan(DataTable dt_Reglas, IEnumerable<string> origenesMarcados)
        {
            // Starts from the origins that have a non-zero rule quantity. The explicitly marked
            // keys are added only when PasaCeroPorRegla is on, and duplicates collapse in the set.
            HashSet<string> pasan = OrigenesConAplica(dt_Reglas);
            if (PasaCeroPorRegla && origenesMarcados != null)
            {
                pasan.UnionWith(origenesMarcados);
            }
            return pasan;
        }

        /// <summary>
        /// Collects the key of every rule whose quantity, rounded to four decimals, is not zero.
        /// </summary>
        private static HashSet<string> OrigenesConAplica(DataTable dt_Reglas)
        {
            HashSet<string> conAplica = new HashSet<string>();
            foreach (DataRow dr in dt_Reglas.Rows)
            {
                if (Math.Round(NNDecimal(dr[ConstantesDB.EXISTRANS]), 4) != 0)
                {
                    conAplica.Add(ClaveOrigenRegla(dr));
                }
            }
            return conAplica;
        }

        // Una línea con cantidad 0 puede llegar al comprobante cuando PasaCeroPorRegla está activa,
        // siempre que corresponda al comprobante de origen marcado con Aplica o marcado explícitamente.
        private bool AceptaCeroPorRegla(DataRow rDet)
        {
            // Applies only to zero-quantity lines when PasaCeroPorRegla is on. A line with any
            // quantity, or any line when the flag is off, returns false.
            if (!PasaCeroPorRegla || NNDecimal(rDet[ConstantesDB.CANTI]) != 0) return false;
            int comproAux = NNInt32(rDet[ConstantesDB.COMPRO]);
            // COMPRO pointing to a line other than this one marks the line as coming from an
            // origin line.
            bool esMarcado = comproAux != 0 && comproAux != NNInt32(rDet[ConstantesDB.NUMINT]);
            // Lines from AddArt hold Cab.NUMINT_ in ATRASADOS, so on a voucher that is not saved
            // yet this test is false.
            bool esRegla = rDet.Table.Columns.Contains(ConstantesDB.ATRASADOS) && NNInt32(rDet[ConstantesDB.ATRASADOS]) != 0;
            return esMarcado || esRegla;
        }
        /// <summary>
        /// Returns the total quantity in the cart for the current account. Errors are logged and
        /// give 0.
        /// </summary>
        public int ObtenerCantidadTotalCarrito()
        {
            try
            {
                string query = Queries.ObtenerCantidadTotalCarrito;
                EN.DB.AddParameter<int>(ConstantesDB.Columna_CLIENTE, this.NroCuenta);

                return EN.DB.GetNumber(query);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "");
            }
            return 0;
        }

        /// <summary>
        /// Sums the cart quantity of one article. A non-zero cliente excludes that client, for
        /// example to see what other clients already hold.
        /// </summary>
        public decimal TotalYaEnCarrito(string art, int cliente = 0)
        {
            string query = Queries.TotalYaEnCarrito;
            if (cliente != 0)
            {
                query += " and cliente != " + cliente.ToString();
            }
            EN.DB.AddParameter<string>(ConstantesDB.Columna_CODART_, art);
            return EN.DB.GetDecimal(query);
        }
        /// <summary>
        /// Without esEditando, the quantity is added to the row for this client, session and
        /// article if one exists. Otherwise it is added to any row for the same client and article,
        /// or a new row is inserted with the server date and time. For example, 2 already in the
        /// cart plus 3 gives 5.
        /// </summary>
        public void AgregarOEditarCarrito(string codart, decimal cantid, string id, bool esMasivo = false, bool esEditando = false)
        {
            CARRITO carrito = new CARRITO(EN) { CLIENTE_ = NroCuenta, IDSESSION_ = id, CODART_ = codart };
            if (!esEditando)
            {
                // Si ya existia el codigo en el carrito para ese cliente y session, lo actualiza agregando al stock traido la cantidad ingresada, 
                if (carrito.Validar())
                {
                    carrito.CANTID_ += cantid;
                    carrito.Modificar();
                }
                else
                {
                    // The article code has its quotes doubled before it is formatted into the
                    // lookup text.
                    carrito.Consultar(carrito.dt, string.Format(ConstantesSQL.existeArticuloEnCarrito, NroCuenta, NNString(codart).Replace("'", "''")));
                    if (carrito.dt != null && carrito.dt.Rows.Count > 0)
                    {
                        carrito.SetProperty(carrito.dt.Rows[0]);
                        carrito.CANTID_ += cantid;
                        carrito.Modificar();
                    }
                    else
                    {
                        carrito.CANTID_ = cantid;
                        carrito.FECHA_ = EN.FechaServer();
                        carrito.HORA_ = EN.HoraServer();
                        carrito.Agregar();
                    }
                }
            }
            else
            {
                // Acualiza directamente la cantidad
                if (carrito.Validar())
                {
                    // When editing, the quantity replaces the stored one, and only if the row
                    // already exists; a missing row is not created.
                    carrito.CANTID_ = cantid;
                    carrito.Modificar();
                }
            }
            // A mass update skips reloading the lines for each article, so the caller must reload
            // them with CargoCarritoDelCliente when it is done.
            if (!esMasivo)
            {
                CargoCarritoDelCliente();
            }
        }

        /// <summary>
        /// An empty code deletes the whole cart of the current account, otherwise only that
        /// article. The lines are reloaded afterwards. A call with no argument binds to the
        /// parameterless overload.
        /// </summary>
        public void RemoveCarrito(string codart = "")
        {
            CARRITO carrto = new CARRITO(EN);
            if (codart == string.Empty)
            {
                carrto.Eliminar(ConstantesSQL.eliminarArticulosDelCarritoPorCliente + NroCuenta.ToString());
            }
            else
            {
                carrto.Eliminar(ConstantesSQL.eliminarArticulosDelCarritoPorCliente + NroCuenta.ToString() + ConstantesSQL.eliminarArticulosDelCarritoPorClienteAndArticulo + SQLTexto(codart));
            }
            CargoCarritoDelCliente();
        }

        public void RemoveCarrito()
        {
            CARRITO carrto = new CARRITO(EN);
            carrto.Eliminar(ConstantesSQL.eliminarArticulosDelCarritoPorCliente + NroCuenta.ToString());
            CargoCarritoDelCliente();
        }

        /// <summary>
        /// Replaces the voucher lines with the current account's cart. Each cart row becomes a line
        /// with zero price and zero VAT, then SetArticulo prices it and CalcSubTot recomputes it
        /// with those prices.
        /// </summary>
        public void CargoCarritoDelCliente()
        {
            DataTable dtCarrito = EN.Query(Queries.CargaDeCarrito + NroCuenta.ToString());
            DtDet().Clear(); // limpio el detalle
            foreach (DataRow dr in dtCarrito.Rows)
            {
                DataRow newDr = AddArt(NNString(dr[ConstantesDB.CODART]), NNDecimal(dr[ConstantesDB.CANTI]), decimal.Zero, decimal.Zero, 0, NNString(dr[ConstantesDB.DESCRIAUX]), sesion: NNString(dr[ConstantesDB.IDSESSION]));
                SetArticulo(newDr);
                CalcSubTot(newDr);
            }
        }
        /// <summary>
        /// Only the COMPRO key of the filters is used, and it restricts the query to that client's
        /// cart.
        /// </summary>
        public DataTable ConsultarCarrito(Dictionary<string, object> filtros)
        {
            string parametro = ConstantesSQL.SeaVacioWhere;
            if (filtros.ContainsKey(ConstantesDB.COMPRO))
            {
                parametro += ConstantesSQL.ConsultarArticulosCarritoPorCliente + NNInt32(filtros[ConstantesDB.COMPRO]).ToString();
            }
            string query = ConstantesSQL.ConsultarArticulosCarrito + parametro;
            return EN.Query(query);
        }

        /// <summary>
        /// Deletes the cart and empties the lines without reloading. Grabar calls it after saving
        /// when ActualizaCarrito is set.
        /// </summary>
        public void LimpioCarritoDelCliente()
        {
            CARRITO carrito = new CARRITO(EN);
            carrito.Eliminar(ConstantesSQL.eliminarArticulosDelCarritoPorCliente + NroCuenta.ToString());
            DtDet().Clear(); // limpio el detalle
        }

        /// <summary>
        /// Adds a line and returns it. The quantity is rounded to 4 decimals and the price and
        /// discount to 6. When VAT is discriminated, the price becomes net: for example, 121 with
        /// iva 21 gives 100.
        /// </summary>
        public DataRow AddArt(string codart, decimal can, decimal preuni, decimal iva, decimal pordto, string descri = "", decimal ImpInt = 0, decimal presen = 0, decimal prefin = 0, bool esComp = false, int numPad = 0, Int16 idLista = -999, decimal AUniPre = 0, int Asient = 0, Int16 Reglon = 0, Int16 Priori = 0, decimal Kilos = 0, decimal Cajas = 0, int Numint = 0, string serial = "",string sesion="")
        {
            DataRow dr = DtDet().NewRow();
            can = Math.Round(can, 4);
            preuni = Math.Round(preuni, 6);
            pordto = Math.Round(pordto, 6);
            if (GetDiscrIVA())
            {
                preuni = Math.Round((preuni / (1 + iva / 100)), 6);
            }
            dr[ConstantesDB.NUMINT_] = 0;
            dr[ConstantesDB.CANTI] = can;
            dr[ConstantesDB.CTRCOM_] = 1;
            dr[ConstantesDB.CODART] = codart;
            dr[ConstantesDB.PAR] = 0;
            dr[ConstantesDB.DESCUEN] = 0;
            dr[ConstantesDB.INTERNO] = Numint;
            dr[ConstantesDB.DESCRI] = descri;
            dr[ConstantesDB.PUNTOR] = pordto;
            dr[ConstantesDB.FICHETO] = 0;
            dr[ConstantesDB.UJACA] = 0;
            dr[ConstantesDB.CONOCO] = 0;
            dr[ConstantesDB.IMPUES] = ImpInt;
            dr[ConstantesDB.IMPRESION] = iva;
            dr[ConstantesDB.VCGDE] = StockHelper.Article.UBICAC_;
            // An idLista of -999 means no list was given, so the header's list is used. Any other
            // value, 0 included, is stored as passed.
            if (idLista == -999)
            {
                dr[ConstantesDB.LISPRE] = Cab.LISPRE_;
            }
            else
            {
                dr[ConstantesDB.LISPRE] = idLista;
            }
            dr[ConstantesDB.DESCRIAUX] = string.Empty;
            // ATRASADOS takes the header's internal number, which AceptaCeroPorRegla reads when
            // deciding whether a zero line is allowed.
            dr[ConstantesDB.ATRASADOS] = Cab.NUMINT_;
            dr[ConstantesDB.ATRASADOS_Y_A_ENTREGAR] = 0;
            dr[ConstantesDB.SC] = 0;
            // A presentation of 0 is stored as 1.
            if (presen == 0)
                presen = 1;
            dr[ConstantesDB.UNIDAD] = presen;
            dr[ConstantesDB.PRECIOAUX] = AUniPre;
            dr[ConstantesDB.PRECIOINI] = preuni;
            dr[ConstantesDB.TIPO] = Priori;
            // BONIFI holds the discount as text.
            dr[ConstantesDB.BONIFI] = pordto.ToString(); // Usando el Bonifi como columna para asignarle importes
            dr[ConstantesDB.ANULAR] = 0;
            dr[ConstantesDB.DESTRANS] = 0;
            dr[ConstantesDB.PRECIOSINIVA] = prefin;
            if (SolapaHijos)
            {
                // Composition markers are written only when SolapaHijos is on. Otherwise the
                // parent flag and NUMPAD stay at the table defaults.
                dr[ConstantesDB.SOLOLECTURA] = esComp;
                dr[ConstantesDB.NUMPAD] = numPad;
            }
            dr[ConstantesDB.CENCOS] = Asient;
            dr[ConstantesDB.INTER] = Reglon;
            dr[ConstantesDB.KILOS] = Kilos;
            dr[ConstantesDB.COLOREO] = Cajas;
            dr[ConstantesDB.IDSESSION] = sesion;
            CalcSubTot(dr);
            DtDet().Rows.Add(dr);
            return dr;
        }
        /// <summary>
        /// Computes a line's derived amounts from its prices, discount, tax rate and quantity.
        /// CalcTot later sums these columns, so the column names must match between the two.
        /// </summary>
        public void CalcSubTot(DataRow r)
        {
            #region "Previas"
            decimal impInt = NNDecimal(r[ConstantesDB.IMPUES]);
            decimal preUnit = NNDecimal(r[ConstantesDB.PRECIO2]);
            decimal preFin = NNDecimal(r[ConstantesDB.PRECIOSINIVA]);
            // True when GetDiscrIVA is false. The branches below use this to decide whether
            // PRECIOINI holds a net or a gross price.
            bool EsDiscrimiaIVA = !GetDiscrIVA();
            // en EsDiscriminaIVA : precioSinIVA . Y con Ingresa Precios sin IVA : Precio final
            // en !EsDiscriminaIVA : precioSinIVA: es igual al precio lista. Y con Ingresa Precios sin IVA : precio Final
            if (MuestraPrecioFinal && preFin != 0)
            {
                // With MuestraPrecioFinal and a final price, the initial price becomes the final
                // price minus PRECIO2, rounded to 4 decimals. When VAT is discriminated it is also
                // divided by 1 + rate/100.
                r[ConstantesDB.PRECIOINI] = Math.Round(preFin - preUnit, 4);
                if (!EsDiscrimiaIVA)
                {
                    r[ConstantesDB.PRECIOINI] = Math.Round(NNDecimal(r[ConstantesDB.PRECIOINI]) / (1 + impInt / 100), 6);
                }
            }

            decimal preIni = NNDecimal(r[ConstantesDB.PRECIOINI]);
            decimal dto1 = NNDecimal(r[ConstantesDB.PUNTOR]);
            // The quantity comes from the DOSPOCANTI column.
            decimal cant = NNDecimal(r["DOSPOCANTI"]);
            // Si el valor de precioFinal es cero, ni esta mostrando precios IVA o precioFinal
            if (preFin == 0 && preIni != 0)
            {
                // When no final price exists yet, it is derived from the initial price. It is
                // copied as is when VAT is not discriminated, and otherwise grossed up, for
                // example 100 with IMPUES 21 gives 121.
                if (EsDiscrimiaIVA)
                {
                    r[ConstantesDB.PRECIOSINIVA] = NNDecimal(r[ConstantesDB.PRECIOINI]);
                }
                else
                {
                    r[ConstantesDB.PRECIOSINIVA] = Math.Round(NNDecimal(r[ConstantesDB.PRECIOINI]) * (1 + NNDecimal(r[ConstantesDB.IMPUES]) / 100), 6);
                }
                preFin = NNDecimal(r[ConstantesDB.PRECIOSINIVA]);
            }
            #endregion
            // When VAT is not discriminated, the initial price is gross, so it is turned into net:
            // for example, 121 at 21 gives 100.
            if (EsDiscrimiaIVA)
            {
                preIni = Math.Round(preIni / (1 + impInt / 100), 6);
            }
            // Worked example with a net price of 100, discount 10 %, tax 21 % and quantity 2: the
            // discount amount IMPUIN2 is 20, SUBTOT is 90 per unit, IMP is 18.9 per unit and
            // SUBTOTIVA is 108.9.
            r["IMPUIN2"] = Math.Round((preIni / 100 * dto1 * cant), 4);
            r[ConstantesDB.SUBTOT] = Math.Round(preIni * (1 - dto1 / 100), 6);
            r["IMP"] = Math.Round(preIni * (1 - dto1 / 100) / 100 * impInt, 8);
            r["SUBTOTIVA"] = Math.Round(preIni * (1 - dto1 / 100) * (1 + impInt / 100), 4);
            // SUBTOTIVA2 is the line total. In the example above, with PRECIO2 0, it is 2 × 108.9
            // = 217.8 with VAT, or 2 × 90 = 180 without it.
            if (EsDiscrimiaIVA || MuestraPrecioFinal)
            {
                r["SUBTOTIVA2"] = Math.Round(cant * (preIni * (1 - dto1 / 100) * (1 + impInt / 100) + preUnit), 2);
            }
            else
            {
                r["SUBTOTIVA2"] = Math.Round(cant * (preIni * (1 - dto1 / 100) + preUnit), 2);
            }

            // The surcharge article keeps its fixed PARTECASA amount as SUBTOT when that amount is
            // non-zero.
            if (NNString(r[ConstantesDB.CODART]) == CodArtSobreFac && NNDecimal(r[ConstantesDB.PARTECASA]) != 0)
                r[ConstantesDB.SUBTOT] = NNDecimal(r[ConstantesDB.PARTECASA]);
            if (MuestraRentabilidad)
            {
                // The margin is net over cost minus 1, in percent. For example, a net of 180
                // against a cost of 150 shows "20.00" with the percent suffix. A zero cost leaves
                // the column at SinDefinir.
                decimal costo = Math.Round(Math.Round(NNDecimal(r["PRECIOSINDTO"]), 6) * cant, 2);
                if (costo == 0)
                {
                    r[ConstantesDB.BONIS] = ConstantesDB.SinDefinir;
                }
                else
                {
                    decimal ren = Math.Round(((Math.Round(preIni * (1 - dto1 / 100) * cant, 2) / costo) - 1) * 100, 2);
                    r[ConstantesDB.BONIS] = ren.ToString(ConstantesDB.Numero2) + ConstantesDB.PorcentajeConEspacio;
                }
            }
            if (MuestraDtosXPagoATermino)
            {
                // Looks up the prompt-payment row once per line. With a 5 % rate, a SUBTOTIVA2 of
                // 217.8 is shown as 206.91 followed by the condition name and percentage.
                var PagoTermino = GetRowPagoATermino();
                if (PagoTermino != null)
                {
                    decimal AdicionalPago = NNDecimal(PagoTermino[ConstantesDB.PORCENTAJE_]);
                    decimal precioSIVA2Copia = NNDecimal(r["SUBTOTIVA2"]) - (NNDecimal(r["SUBTOTIVA2"]) * (AdicionalPago / 100));
                    r[ConstantesDB.SELECCIONA] = precioSIVA2Copia.ToString(ConstantesDB.Numero2) + ConstantesDB.Parentesis + NNString(PagoTermino[ConstantesDB.NOMBRE_]).Trim() + ConstantesDB.ParentesisGuionlarga + NNString(PagoTermino[ConstantesDB.PORCENTAJE_]).Trim() + ConstantesDB.PorcentajeConEspaciosAndParentesisCierra;
                }
                else
                {
                    r[ConstantesDB.SELECCIONA] = ConstantesDB.SeaVacioWhere;
                }
            }
        }
        /// <summary>
        /// Applies the prompt-payment percentage to the header total, so CalcTot must have run
        /// first. It returns an empty value when the account has no single prompt-payment row.
        /// </summary>
        public string GetTotalPagoATermino()
        {
            string retorno = ConstantesDB.SeaVacioWhere;
            var PagoTermino = GetRowPagoATermino();
            if (PagoTermino != null)
            {
                decimal AdicionalPago = NNDecimal(PagoTermino[ConstantesDB.PORCENTAJE_]);
                decimal precioSIVA2Copia = Cab.TOTAL_ - (Cab.TOTAL_ * (AdicionalPago / 100));
                retorno = NNString(PagoTermino[ConstantesDB.PORCENTAJE_]).Trim() + ConstantesDB.PorcentajeConEspaciosAndParentesisCierra + precioSIVA2Copia.ToString(ConstantesDB.Numero2) + ConstantesDB.Parentesis + NNString(PagoTermino[ConstantesDB.NOMBRE_]).Trim() + ConstantesDB.ParentesisGuionlarga;
            }
            return retorno;
        }

        /// <summary>
        /// Returns a row only when the account matches exactly one prompt-payment condition; none
        /// or several give null.
        /// </summary>
        public DataRow GetRowPagoATermino()
        {
            string SQL = Queries.GetPagoATermino();
            EN.DB.AddParameter<int>(ConstantesDB.Columna_CUENTA, NroCuenta);
            DataTable dt = EN.Query(SQL);
            if (dt != null && dt.Rows.Count == 1)
            {
                return dt.Rows[0];
            }
            return null;
        }
        /// <summary>
        /// Profitability in percent is (net / cost − 1) × 100, using PRECIOSINDTO as the cost and
        /// applying the header discount. Lines with no quantity, price or article are skipped. A
        /// zero total on either side leaves 0.
        /// </summary>
        public void CalcularRentabilidadGlobal()
        {
            Rentabilidad = 0;
            decimal costoTot = 0;
            decimal netoTot = 0;
            decimal desMaestro = Cab.PORDES_;
            // Runs only for sales vouchers with lines. Other vouchers keep the zero set above. For
            // example, a net of 1000 against a cost of 800 gives 25.
            if (EsVentas && DtDet().Rows.Count > 0)
            {
                foreach (DataRow dr in DtDet().Rows)
                {
                    if (dr.RowState != System.Data.DataRowState.Deleted && dr.RowState != System.Data.DataRowState.Detached)
                    {
                        decimal cant = NNDecimal(dr[ConstantesDB.CANTI]);

                        if (cant != 0 && NNDecimal(dr[ConstantesDB.PRECIOINI]) != 0 && NNString(dr[ConstantesDB.CODART]) != ConstantesDB.SeaVacioWhere)
                        {
                            netoTot += Math.Round(cant * NNDecimal(dr[ConstantesDB.SUBTOT]), 2);
                            // The cost is reduced by the header discount, while the net already
                            // comes from SUBTOT.
                            costoTot += Math.Round(NNDecimal(dr["PRECIOSINDTO"]) * cant * (1 - desMaestro / 100), 2);
                        }
                    }
                }
                if (netoTot != 0 && costoTot != 0)
                {
                    Rentabilidad = Math.Round(((netoTot / costoTot) - 1) * 100, 2);
                }
                else
                {
                    Rentabilidad = 0;
                }
            }
        }
        /// <summary>
        /// Recomputes every header amount from the lines. Validar calls it, so the header totals
        /// are only as current as the last CalcSubTot on each line.
        /// </summary>
        public void CalcTot()
        {
            Cab.NETO1_ = 0;
            Cab.NETO2_ = 0;
            Cab.NOGRAB_ = 0;
            Cab.IVA1_ = 0;
            Cab.ALICU1_ = 0;
            Cab.IVA2_ = 0;
            Cab.ALICU2_ = 0;
            Cab.DESCUE_ = 0;
            Cab.IMPINT_ = 0;
            Cab.TOTAL_ = 0;
            // The header discount percentage is applied to every line amount. For example, with 10
            // % a SUBTOT of 90 times 2 adds 162.
            decimal desMaestro = Cab.PORDES_;
            int cantIva = 1;
            CanLineas = 0;
            CanArticulos = 0;
            CanBultos = 0;
            CanKilos = 0;
            CanCajas = 0;
            TotalPeso = 0;
            TotSobreFac = 0;
            // Walks the rows from last to first, so the first taxed line met is the last one in
            // the table.
            for (int i = DtDet().Rows.Count - 1; i >= 0; i += -1)
            {
                DataRow dr = DtDet().Rows[i];
                if (dr.RowState != System.Data.DataRowState.Deleted && dr.RowState != System.Data.DataRowState.Detached)
                {
                    decimal cant = NNDecimal(dr[ConstantesDB.CANTI]);
                    // Lines with a zero quantity or an empty article code are left out of every
                    // total and count.
                    if (cant != 0 && NNString(dr[ConstantesDB.CODART]) != ConstantesDB.SeaVacioWhere)
                    {
                        CanLineas += 1;
                        CanArticulos += cant;
                        CanBultos += NNDecimal(dr[ConstantesDB.UNIDAD]);
                        CanKilos += NNDecimal(dr[ConstantesDB.KILOS]);
                        CanCajas += NNDecimal(dr[ConstantesDB.COLOREO]);
                        TotalPeso += NNDecimal(dr[ConstantesDB.PESO]) * cant;
                        if (NNDecimal(dr[ConstantesDB.IMPUES]) == 0)
                        {
                            Cab.NOGRAB_ = Cab.NOGRAB_ + NNDecimal(dr[ConstantesDB.SUBTOT]) * cant * (1 - desMaestro / 100);
                        }
                        else
                        {
                            // Two VAT buckets exist. The first taxed line met sets ALICU1_. Any
                            // line with that same rate adds to bucket 1, and any other rate adds
                            // to bucket 2 and sets ALICU2_ to its own rate.
                            if (cantIva == 1 || Cab.ALICU1_ == NNDecimal(dr[ConstantesDB.IMPUES]))
                            {
                                Cab.ALICU1_ = NNDecimal(dr[ConstantesDB.IMPUES]);
                                Cab.IVA1_ = Cab.IVA1_ + NNDecimal(dr["IMP"]) * cant * (1 - desMaestro / 100);
                                Cab.NETO1_ = Cab.NETO1_ + NNDecimal(dr[ConstantesDB.SUBTOT]) * cant * (1 - desMaestro / 100);
                            }
                            else
                            {
                                Cab.ALICU2_ = NNDecimal(dr[ConstantesDB.IMPUES]);
                                Cab.IVA2_ = Cab.IVA2_ + NNDecimal(dr["IMP"]) * cant * (1 - desMaestro / 100);
                                Cab.NETO2_ = Cab.NETO2_ + NNDecimal(dr[ConstantesDB.SUBTOT]) * cant * (1 - desMaestro / 100);
                            }
                            cantIva += 1;
                        }
                        // The discount adds the line discount amount and the header discount
                        // share. For example, a SUBTOT of 90, 10 % and quantity 2 add 18.
                        Cab.DESCUE_ = Cab.DESCUE_ + NNDecimal(dr["IMPUIN2"]) + NNDecimal(dr[ConstantesDB.SUBTOT]) / 100 * desMaestro * NNDecimal(dr[ConstantesDB.CANTI]);
                        // Internal taxes are quantity times IMPRESION and end up inside NOGRAB_.
                        Cab.IMPINT_ = Cab.IMPINT_ + cant * NNDecimal(dr[ConstantesDB.IMPRESION]);
                        if (NNString(dr[ConstantesDB.CODART]) == CodArtSobreFac)
                        {
                            TotSobreFac += NNDecimal(dr[ConstantesDB.PRECIO]) * NNDecimal(dr[ConstantesDB.CANTI]);
                        }

                    }
                }
            }
            Cab.NETO1_ = Math.Round(Cab.NETO1_, 4);
            Cab.NETO2_ = Math.Round(Cab.NETO2_, 4);
            Cab.IMPINT_ = Math.Round(Cab.IMPINT_, 4);
            Cab.NOGRAB_ = Math.Round(Cab.NOGRAB_ + Cab.IMPINT_, 4);
            Cab.IVA1_ = Math.Round(Cab.IVA1_, 4);
            Cab.IVA2_ = Math.Round(Cab.IVA2_, 4);
            Cab.DESCUE_ = Math.Round(Cab.DESCUE_, 4);
            // Each part is rounded to 4 decimals before summing. Only the total is rounded to
            // cents, and the difference is kept in difRedo. For example, 180 + 37.8 gives 217.8.
            Cab.TOTAL_ = Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_ + Cab.IVA1_ + Cab.IVA2_;
            difRedo = Math.Round(Cab.TOTAL_, 2) - Cab.TOTAL_;
            Cab.TOTAL_ = Math.Round(Cab.TOTAL_, 2); // por centavos
        }
        public decimal TotSobreFac { get; set; }
        /// <summary>
        /// Loads a saved voucher into this instance, without its lines. A valid internal number
        /// fills the header, number, account, vendor, list, transport, address, work and currency.
        /// </summary>
        public void SetearDatos(int nInt, string newCod = "", bool SinGenerar = false)
        {
            Cab.NUMINT_ = nInt;
            if (Cab.Validar())
            {
                // Splits the stored 13-character number back into PtoVta, Numero and Letra.
                NroComGraba = Cab.NROCOM_;
                // A new code other than SoloPagosConAplica means building another voucher from
                // this one. The origin goes into EsApartirDe and the observations, and the current
                // user and time are stamped. Otherwise this is an edit, and ModificandoID makes
                // Grabar replace the old voucher.
                if (!string.IsNullOrEmpty(newCod) && newCod != ConstantesDB.SoloPagosConAplica)
                {
                    EsApartirDe = Cab.COMPRO_ + ConstantesDB.prefijoNombreArchvio + NroComMostrar + ConstantesDB.ParentesisNumero + nInt.ToString();
                    Codigo = newCod;
                    Cab.OBSERV_ = Cab.OBSERV_ + ConstantesDB.Parentesis + EsApartirDe;
                    AsignarUsuarioActualAlRehacer();
                }
                else
                {
                    Codigo = Cab.COMPRO_;
                    ModificandoID = nInt;
                }
                // Sets the account through the NroCuenta setter, which validates it and loads its
                // locality.
                NroCuenta = Cab.CTACTE_;
                // Reassigns the number range for generated vouchers unless SinGenerar is passed.
                if (EsGenerado && !SinGenerar)
                {
                    SetTalonario(Letra, PtoVta);
                }
                Ven.NUMERO_ = Cab.VENDED_;
                Ven.Validar();
                LisPre.NUMERO_ = Cab.LISPRE_;
                LisPre.Validar();
                if (ConTransportes)
                {
                    EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, nInt);
                    MovTran.Consultar(MovTran.dt, ConstantesSQL.BuscarTransportesPorMovimiento);
                    if (MovTran.dt.Rows.Count == 1)
                    {
                        MovTran.SetProperty(MovTran.dt.Rows[0]);
                    }
                }
                if (PideDomicilioCuenta)
                {
                    this.CargarDomicilioCuenta(nInt);
                }

                if (PideObra)
                {
                    this.CargarObra(nInt);
                }
                Mon.NUMERO_ = Cab.MONEDA_;
                Mon.Validar();
                // Stored amounts are in the base currency, so a foreign-currency voucher has its
                // header amounts divided back by the rate.
                if (Cab.MONEDA_ != 1)
                {
                    DesAplicoTasa();
                }
            }

        }
        /// <summary>
        /// Stamps the current user, server date and current time of day on the header.
        /// </summary>
        private void AsignarUsuarioActualAlRehacer()
        {
            Cab.RESPON_ = EN.Usuario.NUMERO_;
            Cab.FECING_ = EN.FechaServer();
            Cab.HORA_ = DateTime.Now.TimeOfDay;
        }
        /// <summary>
        /// Loads the address link of the voucher, or sets an empty one (DOMICI_ 0) when none is
        /// stored.
        /// </summary>
        private void CargarDomicilioCuenta(int nInt)
        {

            EN.DB.ClearAllParameters();
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, nInt);
            MovDomicilio.Consultar(MovDomicilio.dt, Queries.Select_DOMICICUENTAxComproXNumint);
            if (MovDomicilio.dt.Rows.Count > 0)
            {
                MovDomicilio.SetProperty(MovDomicilio.dt.Rows[0]);
            }
            else
            {
                MovDomicilio.NOCON_ = nInt;
                MovDomicilio.DOMICI_ = 0;
            }
        }
        /// <summary>
        /// A failed delete throws, so the method only returns true.
        /// </summary>
        private bool EliminarDomicilioCuenta(int nocon, ref string strErr)
        {
            MOVNOCON_DOMICILIOS MovDOM = new MOVNOCON_DOMICILIOS(EN);
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NOCON, nocon);
            if (!MovDOM.Eliminar(Queries.DeleteDOMICICUENTAxComproXNumint, false, ref strErr))
                throw new Exception("Error al borrar los datos del domicilio de cuenta." + strErr);
            return true;
        }
        /// <summary>
        /// Always deletes the stored address link first. A new one is inserted only when
        /// PideDomicilioCuenta is on and an address is chosen, so turning the option off or
        /// clearing the address removes the link.
        /// </summary>
        private bool GrabarDomicilioCuenta(ref string strErr)
        {
            EliminarDomicilioCuenta(Cab.NUMINT_, ref strErr); //borro siempre
            if (!PideDomicilioCuenta)
                return true;
            if (MovDomicilio.DOMICI_ <= 0)
                return true;
            MovDomicilio.NOCON_ = Cab.NUMINT_;
            if (!MovDomicilio.Agregar(false, ref strErr))
                throw new Exception("Error al grabar los nuevos datos del domicilio de cuenta." + strErr);
            else
                return true;

        }

        /// <summary>
        /// Loads the work link of the voucher, or sets an empty one (NUMOBR_ 0) when no row is
        /// returned.
        /// </summary>
        private void CargarObra(int nInt)
        {

            EN.DB.ClearAllParameters();
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, nInt);
            MovObra.Consultar(MovObra.dt, ConstantesSQL.BuscarTransportesPorMovimiento);
            if (MovObra.dt.Rows.Count > 0)
            {
                MovObra.SetProperty(MovObra.dt.Rows[0]);
            }
            else
            {
                MovObra.NUMMOV_ = nInt;
                MovObra.NUMOBR_ = 0;
            }
        }
        private bool EliminarObra(int nocon, ref string strErr)
        {
            MOVOBRAS MovObraDel = new MOVOBRAS(EN);
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMMOV, nocon);
            if (!MovObraDel.Eliminar(Queries.DeleteObrasXComproXNumint, false, ref strErr))
                throw new Exception("Error al borrar los datos de la obra." + strErr);
            return true;
        }
        /// <summary>
        /// Same delete-then-insert pattern as the address. NUMINT_ is reset so the link is inserted
        /// as a new row.
        /// </summary>
        private bool GrabarObra(ref string strErr)
        {
            EliminarObra(Cab.NUMINT_, ref strErr); //borro siempre
            if (!PideObra)
                return true;
            if (MovObra.NUMOBR_ <= 0)
                return true;
            MovObra.NUMINT_ = 0;
            MovObra.NUMMOV_ = Cab.NUMINT_;
            if (!MovObra.Agregar(false, ref strErr))
                throw new Exception("Error al grabar los nuevos datos de obra." + strErr);
            else
                return true;

        }
        /// <summary>
        /// Fills this voucher from an accounting voucher. It copies the account, payment, list,
        /// vendor, currency and rate, appends the origin to the observations, and adds every
        /// non-printable line through AddArt.
        /// </summary>
        public void ImportFromCon(int id)
        {
            BEComproCon Mov = new BEComproCon(EN);
            Mov.SetearDatos(id, ConstantesDB.SeaVacioWhere, true);
            EsApartirDe = Mov.DescriCorta + ConstantesDB.prefijoNombreHasta + Mov.NroComMostrar + ConstantesGenerales.ImportadoDesde + id.ToString();
            NroCuenta = Mov.NroCtaCte;
            Cab.FORPAG_ = Mov.Cab.FORPAG_;
            Cab.LISPRE_ = Mov.Cab.LISPRE_;
            LisPre.NUMERO_ = Mov.Cab.LISPRE_;
            Cab.VENDED_ = Mov.MV.VENDED_;
            Cab.MONEDA_ = Mov.Cab.MONEDA_;
            Cab.TASA_ = Mov.Cab.TASA_;
            Cab.OBSERV_ = Mov.Cab.OBSERV_ + ConstantesDB.ParentesisCierra + EsApartirDe;
            foreach (DataRow dr in Mov.DtDet(id, null).Rows)
            {
                // PRECIOSINIVA is passed both as the unit price and as the final price, and AddArt
                // strips VAT from the unit price when the account discriminates it.
                if (!NNBoolean(dr[ConstantesDB.ESIMPRIMIBLE_]))
                    AddArt(NNString(dr[ConstantesDB.CODART]), NNDecimal(dr[ConstantesDB.CANTI]), NNDecimal(dr[ConstantesDB.PRECIOSINIVA]), NNDecimal(dr[ConstantesDB.IMPRESION]), NNDecimal(dr[ConstantesDB.PUNTOR]), NNString(dr[ConstantesDB.DESCRI]), NNDecimal(dr[ConstantesDB.IMPUES]), NNDecimal(dr[ConstantesDB.UNIDAD]), NNDecimal(dr[ConstantesDB.PRECIOSINIVA]), NNBoolean(dr[ConstantesDB.SOLOLECTURA]), NNInt32(dr[ConstantesDB.NUMPAD]), NNInt16(dr[ConstantesDB.LISPRE]), NNDecimal(dr[ConstantesDB.PRECIOAUX]));
            }
            // A DataTable can belong to only one DataSet, so the origin's composition tables are
            // copied rather than moved.
            if (Mov.SolapaHijos && SolapaHijos)
            {
                foreach (DataTable comp in Mov.DsComposiciones.Tables)
                {
                    DsComposiciones.Tables.Add(comp.Copy());
                }
            }
        }
        /// <summary>
        /// Created on first use and never replaced; callers clear or edit its tables.
        /// </summary>
        public DataSet DsComposiciones
        {
            get
            {
                if (dsComposiciones_ == null)
                    dsComposiciones_ = new DataSet();
                return dsComposiciones_;
            }

        }
        /// <summary>
        /// Loads the composition of a parent line into its COM_ table, replacing any previous one.
        /// Any exception is swallowed, so a failure can leave the row with a NUMPAD but no table.
        /// </summary>
        public void SetComposicion(DataRow row, Int16 nlis, decimal can = 1)
        {
            try
            {
                int nPad = NNInt32(row[ConstantesDB.NUMPAD]);
                string artStr = NNString(row[ConstantesDB.DESCRI]);
                // A parent without an id gets the next one. For example, with idProxComp_ at 4 the
                // row gets NUMPAD 5 and table COM_5.
                if (nPad == 0)
                {
                    idProxComp_ += 1;
                    row[ConstantesDB.NUMPAD] = idProxComp_;
                    nPad = idProxComp_;
                }
                if (DsComposiciones.Tables.Contains("COM_" + nPad.ToString()))
                {
                    DsComposiciones.Tables.Remove("COM_" + nPad.ToString());
                }
                // The composition is read for the code held in the row's DESCRI column, at list
                // nlis and quantity can.
                StockHelper.DtComp = StockHelper.ConsultarComposicion(artStr, nlis, ConstantesDB.SeaVacioWhere, can);
                // An empty composition adds no table. Child prices in another currency are
                // converted to the header currency at the current rate.
                if (StockHelper.DtComp.Rows.Count > 0)
                {
                    StockHelper.DtComp.TableName = "COM_" + nPad.ToString();
                    foreach (DataRow dr in StockHelper.DtComp.Rows)
                    {
                        if (Cab.MONEDA_ != NNInt16(dr["MONEDA"]))
                        {
                            decimal Tasa = TesoreriaHelper.ObtenerTasa(NNInt16(dr["MONEDA"]), Cab.MONEDA_, EN.FechaServer());
                            dr[ConstantesDB.PRECIOINI] = NNDecimal(dr[ConstantesDB.PRECIOINI]) * Tasa;
                        }
                    }
                    DsComposiciones.Tables.Add(StockHelper.DtComp);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Switches the header to a valid currency and sets its rate against currency 1 on the
        /// given date, or now when none is given. An invalid currency leaves both unchanged.
        /// </summary>
        public void CambioMoneda(int id, DateTime fec = default(DateTime))
        {
            if (object.Equals(fec, default(DateTime)))
                fec = DateTime.Now;
            Mon.NUMERO_ = NNInt16(id);
            if (Mon.Validar())
            {
                Cab.TASA_ = TesoreriaHelper.ObtenerTasa(id, 1, fec);
                Cab.MONEDA_ = NNInt16(id);
            }
        }
        public int Grabar()
        {
            string strErr = string.Empty;
            return Grabar(ref strErr);
        }
        /// <summary>
        /// Saves the voucher as new and returns its internal number, or 0 with strErr set. A
        /// background worker, when present, can cancel before validation and before saving, and
        /// receives progress texts.
        /// </summary>
        public int Grabar(ref string strErr)
        {
            strErr = string.Empty;
            if (EN.Worker != null && EN.Worker.CancellationPending)
                throw new Exception(ConstantesGenerales.AbortadoPorUsuario);
            if (EN.Worker != null)
                EN.Worker.ReportProgress(0, "Validando los datos de " + Com.CODIGO_ + "...");

            // Validar runs outside the transaction. It fills defaults, removes empty lines,
            // reloads the cart when configured and recalculates the totals.
            if (Validar(ref strErr))
            {
                if (EN.Worker != null && EN.Worker.CancellationPending)
                    throw new Exception(ConstantesGenerales.AbortadoPorUsuario);
                if (EN.Worker != null)
                    EN.Worker.ReportProgress(0, "Guardando los datos de " + Com.CODIGO_ + "...");
                try
                {
                    EN.DB.InicioTransaccion();
                    // For an edit, the old voucher is deleted first. Eliminar sees the open
                    // transaction and joins it, so a later failure also restores the old voucher.
                    if (ModificandoID != 0)
                    {
                        // Elimina el comprobante anterior que actualiza
                        if (!this.Eliminar(ModificandoID, new DateTime(), false, false))
                        {
                            throw new Exception(ConstantesMensajes.Is534);
                        }
                    }
                    // Zeroing the internal number makes Agregar insert a new header. The dates are
                    // normalized and the time is stamped.
                    Cab.NUMINT_ = 0;
                    Cab.FECHA_ = NNDate(Cab.FECHA_);
                    Cab.FECVEN_ = NNDate(Cab.FECVEN_);
                    Cab.HORA_ = DateTime.Now.TimeOfDay;
                    if (!string.IsNullOrEmpty(EsApartirDe))
                    {
                        AsignarUsuarioActualAlRehacer();
                    }
                    // Reserves the next number, then rebuilds the stored number text from the new
                    // PtoVta, Numero and Letra.
                    this.GetProximoNro(1, 0, true);
                    Cab.NROCOM_ = NroComGraba;
                    // Multiplies the header amounts by the rate, so they are stored in the base
                    // currency. They stay converted in memory after saving.
                    this.AplicoTasa();
                    // Grabo la cab
                    if (!Cab.Agregar(false, ref strErr))
                    {
                        throw new Exception(ConstantesMensajes.Is111 + strErr);
                    }
                    // Grabo el Detalle
                    this.GrabarDetalle();
                    // After the lines are saved, the origin lines can be moved to history: whole
                    // orders when DescomprometeStock is on, zero lines when PasaCeroPorRegla is
                    // on, and only when Pasar_a_Historico is set.
                    if (DescomprometeStock && Pasar_a_Historico)
                        this.PasarPedidosAHistoricos(Cab.NUMINT_);
                    if (PasaCeroPorRegla && Pasar_a_Historico)
                        this.PasarLineasEnCeroAHistorico();
                    if (ActualizaCarrito)
                    {
                        this.LimpioCarritoDelCliente();
                    }
                    // Transportes
                    if (ConTransportes)
                    {
                        // The transport row is inserted fresh and linked to the new header number,
                        // with the current time as loading time.
                        MovTran.NUMINT_ = 0;
                        MovTran.HORCAR_ = DateTime.Now.TimeOfDay;
                        MovTran.NUMMOV_ = Cab.NUMINT_;
                        if (!MovTran.Agregar(false, ref strErr))
                        {
                            throw new Exception(ConstantesMensajes.Is104 + strErr);
                        }
                    }
                    // The address and work links are replaced after the header exists, because
                    // they store its internal number.
                    this.GrabarDomicilioCuenta(ref strErr);
                    this.GrabarObra(ref strErr);
                    // CAE
                    if (TieneCAE)
                    {
                        // Each handler is removed before being added, so repeated saves do not
                        // attach it twice. An attached debugger switches the helper to testing
                        // mode.
                        var CAE = CAEHelper;
                        CAE.CNoC = this;
                        CAE.HayAviso -= new ICAE.HayAvisoEventHandler(HayErrorFiscal);
                        CAE.HayAviso += new ICAE.HayAvisoEventHandler(HayErrorFiscal);
                        CAE.HayError -= new ICAE.HayErrorEventHandler(HayErrorFiscal);
                        CAE.HayError += new ICAE.HayErrorEventHandler(HayErrorFiscal);
                        if (Debugger.IsAttached)
                        {
                            CAE.Modo = ModosCAE.Testing;
                            CAE.ConDebug = true;
                        }
                        else
                        {
                            CAE.Modo = ModosCAE.Produccion;
                        }
                        // A refused fiscal authorization throws, which rolls back the whole save.
                        if (!CAE.SolicitarCAE(false))
                        {
                            throw new Exception(ConstantesMensajes.Is530);
                        }
                    }
                    // Acepta RemitosCarnicos
                    if (AceptaRemitoCarnico)
                    {
                        this.AceptarRemitosCarnicos();
                    }
                    // A fiscal voucher without a compatible driver aborts here, after everything
                    // else was written, so the rollback undoes it all.
                    if (EsFiscal && DriverFiscal == null)
                    {
                        throw new Exception(ConstantesGenerales.ElDriverFiscalNoEsCompatible + Estilo.ToString());
                    }
                    // Codigos personalizados por comprobante
                    if (EN.PH.Setear(ConstantesGenerales.PHPersonalizarCodigosPVDAjenoEmpresa + Com.CODIGO_) && EN.PH.BOOLE1_ && !String.IsNullOrEmpty(EN.PH.MEMO1_))
                    {
                        // A per-code custom statement from the configuration runs with the new
                        // internal number as its parameter, and its failure aborts the save.
                        EN.AddParameter("ID" + EN.IdGViewCentralPara, Cab.NUMINT_);
                        if (!EN.Execute(EN.PH.MEMO1_))
                        {
                            throw new Exception(ConstantesGenerales.ErrorAlGenerarDatosDeTipos + EN.PH.DESCRI_ + ConstantesGenerales.MasEspaciosInicio + strErr);
                        }
                    }
                    // Y listo grabo en el Sinc
                    string ObservLogySinc = Cab.COMPRO_ + ConstantesDB.separadorEntreDatos + Com.LABEL_ + ConstantesDB.separadorEntreDatos + NroComMostrar + ConstantesGenerales.MasEspaciosInicio + Cuenta.NOMBRE_ + ConstantesDB.separadorEntreDatos + Cab.OBSERV_ + "Tot=" + Cab.TOTAL_.ToString() + (!string.IsNullOrEmpty(EsApartirDe) ? ConstantesDB.DesdeDeAuto + EsApartirDe : ConstantesDB.SinDefinir).ToString();
                    // Records the change for synchronization and in the log, then commits. The
                    // returned number is the new internal number.
                    EN.GraboTran(Com.TABLA_, ConstantesDB.SinDefinir, Cab.DEPORI_, Cab.NUMINT_, Com.CODIGO_, 2, ObservLogySinc, PtoVta, Cuenta.ZONA_);
                    EN.GrabarLog(UseCase, ObservLogySinc, Cab.NUMINT_, ConstantesDB.SeaVacioWhere);
                    EN.DB.FinTransaccion();
                    return Cab.NUMINT_;
                }
                catch (Exception ex)
                {
                    // On any failure the transaction is rolled back, the error is logged and
                    // raised through HayEvento, strErr receives the message, and 0 is returned.
                    EN.DB.RollbackTransaccion();
                    WriteLog(ex, ConstantesGenerales.ErrorSucedeAlGrabar + Cab.COMPRO_ + ConstantesDB.prefijoNombreArchvio + NroComGraba);
                    strErr = ex.Message;
                    if (HayEvento != null)
                        HayEvento(ConstantesDB.Ninguno, ex.Message);
                    string ObservLog = ConstantesGenerales.Error + ex.Message + ConstantesDB.prefijoNombreHasta + Cab.COMPRO_ + ConstantesDB.separadorEntreDatos + Com.LABEL_ + ConstantesDB.separadorEntreDatos + NroComMostrar + ConstantesGenerales.MasEspaciosInicio + Cuenta.NOMBRE_ + ConstantesDB.separadorEntreDatos + Cab.OBSERV_ + ConstantesDB.TotIgual + Cab.TOTAL_.ToString();
                    EN.GrabarLog(UseCase, ObservLog, Cab.NUMINT_, ConstantesDB.SeaVacioWhere);
                    return 0;
                }

            }
            return 0;
        }


        /// <summary>
        /// Returns the alternate tax id set with SetotroCUIT, or an empty string when none was set.
        /// </summary>
        public string GetotroCUIT()
        {
            if (otroCUIT1 != null)
            {
                return otroCUIT1;
            }
            else
            {
                return string.Empty;
            }
        }
        string otroCUIT1;
        public void SetotroCUIT(string value)
        {
            otroCUIT1 = value;
        }


        public DataTable GetRemitosCarnicosPendientes()
        {
            string tex = ConstantesDB.SeaVacioWhere;
            return GetRemitosCarnicosPendientes(ref tex);
        }
        /// <summary>
        /// Queries the delivery-note service for notes received by the account in a window from 31
        /// days before to 30 days after the server date. It returns one row per component of each
        /// note, or null when the feature is off, nothing is pending or an exception occurs. tex
        /// receives the last service response.
        /// </summary>
        public DataTable GetRemitosCarnicosPendientes(ref string tex)
        {
            try
            {
                if (AceptaRemitoCarnico)
                {
                    this.CAEHelper.CNoC = this;
                    this.CAEHelper.HayAviso -= new ICAE.HayAvisoEventHandler(HayErrorFiscal);
                    this.CAEHelper.HayAviso += new ICAE.HayAvisoEventHandler(HayErrorFiscal);
                    this.CAEHelper.HayError -= new ICAE.HayErrorEventHandler(HayErrorFiscal);
                    this.CAEHelper.HayError += new ICAE.HayErrorEventHandler(HayErrorFiscal);
                    if (Debugger.IsAttached)
                    {
                        this.CAEHelper.Modo = ModosCAE.Testing;
                        this.CAEHelper.ConDebug = true;
                    }
                    else
                    {
                        this.CAEHelper.Modo = ModosCAE.Produccion;
                    }
                    this.CAEHelper.Servicio = ServiciosCAE.wsremcarne;
                    this.CAEHelper.OtroCUIT = this.GetotroCUIT();
                    DataTable Compos = null;
                    DataTable RemitToDo = new DataTable();
                    DataTable comprobantes = new DataTable();
                    // The account's tax id is turned into a number after every occurrence of the
                    // SoloPagosConAplica text is removed.
                    long CUIT = NNInt64(Cuenta.CUIT_.Replace(ConstantesDB.SoloPagosConAplica, ConstantesDB.SeaVacioWhere));
                    int EstadoReporte = 3;// 3: Todos los pendientes y parciales
                    tex = this.CAEHelper.WSREMCARNE_ConsultaRecibidos(CUIT, EN.FechaServer().AddDays(-31), EN.FechaServer().AddDays(30), 1, EstadoReporte, RemitToDo);
                    if (RemitToDo != null && RemitToDo.Rows.Count > 0)
                    {
                        Compos = new DataTable();
                        Compos.Columns.Add("PRECIO", typeof(string));
                        Compos.Columns.Add(ConstantesDB.BE_KILOS, typeof(decimal));
                        Compos.Columns.Add("CANTIDADMACHEADA", typeof(decimal));
                        Compos.Columns.Add("COMPONENTE", Type.GetType(ConstantesGenerales.Int16Net));
                        Compos.Columns.Add(ConstantesDB.PREUNI, typeof(string));
                        Compos.Columns.Add(ConstantesDB.AACANTI, Type.GetType(ConstantesGenerales.StringNet));
                        Compos.Columns.Add(ConstantesDB.REGLON, typeof(string));
                        Compos.Columns.Add("rechazado", typeof(decimal));
                        Compos.Columns.Add("PESOPROMEDIO", Type.GetType(ConstantesGenerales.StringNet));
                        Compos.Columns.Add("aceptado", Type.GetType(ConstantesGenerales.StringNet));
                        Compos.Columns.Add("ajustado_decrementado", Type.GetType(ConstantesGenerales.StringNet));
                        Compos.Columns.Add("fecha_cre", typeof(DateTime));
                        Compos.Columns.Add("fecha_firma", typeof(DateTime));
                        Compos.Columns.Add("firmado", typeof(Int64));
                        Compos.Columns.Add("permite_recep", typeof(Int64));
                        //
                        foreach (DataRow dr in RemitToDo.Rows)
                        {
                            // The summary text shown on every component row combines the note's
                            // point of sale, number, slaughter date, update permission and IDADN.
                            string adicional = ConstantesDB.PrefijoRemitoCarnico + NNString(dr["ptovta"]) + ConstantesDB.prefijoNombreArchvio + NNString(dr["nro_cpte"]) + " del " + NNDate(dr["fecha_faena"]).ToShortDateString() + ConstantesDB.separadorEntreDatos + NNString(dr["permitidos_actualizar"]) + ConstantesDB.separadorEntreDatos + NNString(dr["IDADN"]);
                            bool EsMioTambien;
                            // A note belongs to this voucher when its point of sale and number
                            // match this one. Failing that, it belongs when a non-zero IDADN
                            // equals the header's NRODES_.
                            bool EsMio = NNInt16(dr["ptovta"]) == PtoVta && NNInt32(dr["nro_cpte"]) == Numero;
                            if (EsMio == false)
                            {
                                EsMioTambien = Cab.NRODES_ == NNInt64(dr["IDADN"]).ToString() && NNInt64(dr["IDADN"]) != 0;
                            }
                            else
                            {
                                EsMioTambien = true;
                            }
                            // Fetches the components of each note into the shared table; tex keeps
                            // the latest response text.
                            tex = CAEHelper.WSREMCARNE_ConsultaCompro(NNInt16(dr["ptovta"]), NNInt32(dr["nro_cpte"]), NNInt16(dr["permitidos_actualizar"]), CUIT, comprobantes, NNInt64(dr["IDTRAZA"]), NNInt64(dr["IDTROPA"]));
                            if (comprobantes != null && comprobantes.Rows.Count > 0)
                            {
                                decimal cantidadx = 0;
                                decimal kilosx = 0;
                                foreach (DataRow drx in comprobantes.Rows)
                                {
                                    cantidadx += NNDecimal(drx["CANTIDADMACHEADA"]);
                                    kilosx += NNDecimal(drx[ConstantesDB.BE_KILOS]);
                                }
                                // Appends the summed quantity and kilos of the note's components
                                // to the summary text.
                                adicional = adicional + " Sumo :" + cantidadx.ToString(ConstantesDB.Numero2) + "(" + kilosx.ToString(ConstantesDB.Numero2);
                                foreach (DataRow dru in comprobantes.Rows)
                                {
                                    DataRow nDrx = Compos.NewRow();
                                    nDrx[ConstantesDB.OBSERV_] = adicional;
                                    nDrx["IDTRAZA"] = dr["IDTRAZA"];
                                    nDrx["permitidos_actualizar"] = dr["permitidos_actualizar"];
                                    nDrx["ptovta"] = dr["ptovta"];
                                    nDrx["nro_cpte"] = dr["nro_cpte"];
                                    nDrx["IDADN"] = dr["IDADN"];
                                    nDrx["nrp_pto_vta_desc"] = dr["nrp_pto_vta_desc"];
                                    nDrx["FECPRO"] = dr["FECPRO"];
                                    nDrx["fecha_faena"] = dr["fecha_faena"];
                                    nDrx["PRECIO"] = dru["PRECIO"];
                                    nDrx[ConstantesDB.COMPONENTE] = dru[ConstantesDB.COMPONENTE];
                                    nDrx["CANTIDADMACHEADA"] = dru["CANTIDADMACHEADA"];
                                    nDrx[ConstantesDB.BE_KILOS] = dru[ConstantesDB.BE_KILOS];
                                    // ELIGE preselects components of notes that belong to this
                                    // voucher, and firmado starts as false.
                                    nDrx[ConstantesDB.ELIGE] = EsMioTambien;
                                    nDrx["firmado"] = false;
                                    Compos.Rows.Add(nDrx);
                                }
                            }
                        }
                        return Compos;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }


        /// <summary>
        /// Updates an existing voucher in place rather than deleting and reinserting it: header,
        /// removed lines, current lines with their compositions and discounts, vendor, transport,
        /// address and work. Any failure rolls back and returns false with the message.
        /// </summary>
        public bool ModificarNoAplicado(List<DataRow> lsDetEliminados)
        {
            string strErr = string.Empty;
            return ModificarNoAplicado(lsDetEliminados, ref strErr);
        }
        public bool ModificarNoAplicado(List<DataRow> lsDetEliminados, ref string strErr)
        {
            try
            {
                EN.DB.InicioTransaccion();
                // Converts the header amounts to the base currency before they are stored; calling
                // this twice would multiply twice.
                this.AplicoTasa();
                if (!Cab.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                {
                    throw new Exception(ConstantesGenerales.ElComprobanteAnteriorNoSePudoActualizar + strErr);
                }
                DETMOVNOCONART det = null;
                if (lsDetEliminados != null)
                {
                    foreach (DataRow dr in lsDetEliminados)
                    {
                        det = new DETMOVNOCONART(EN) { NUMINT_ = NNInt32(dr[ConstantesDB.INTERNO]) };
                        if (!det.Eliminar(ConstantesSQL.SeaVacioWhere, false, ref strErr))
                        {
                            throw new Exception(ConstantesGenerales.NoSePudoEliminarElArticulo + strErr);
                        }
                        // Elimino hijos composicion que no esten en los imprimibles
                        if (SolapaHijos && !NNBoolean(dr[ConstantesDB.SOLOLECTURA]))
                        {
                            // Stored children of a deleted line are removed too, unless the line
                            // was a read-only parent.
                            RegrabarHijosComposicion(dr, null, 0, ref strErr);
                        }
                    }
                }
                if (Comunes.FuncionesComunes.ValidarDataTable(DtDet()))
                {
                    int Orden = 0;
                    // With MostrarOrden, numbering restarts after the last read-only row returned,
                    // at its SC plus 1. The remaining rows get consecutive SC values and the table
                    // is replaced by a copy sorted on SC. For example, read-only rows at 1 and 2
                    // make the next rows 3 and 4.
                    if (MostrarOrden)
                    {
                        foreach (DataRow drOrden in DtDet().Select("SOLOLECTURA = 1"))
                        {

                            Orden = NNInt32(drOrden[ConstantesDB.SC]) + 1;
                        }
                        foreach (DataRow dr in DtDet().Select(ConstantesDB.iflectura))
                        {
                            dr[ConstantesDB.SC] = Orden;
                            Orden += 1;
                        }
                        DtDet().DefaultView.Sort = ConstantesDB.SC;

                        dtDet_ = DtDet().DefaultView.ToTable();
                    }
                    foreach (DataRow dr in DtDet().Rows)
                    {
                        det = new DETMOVNOCONART(EN);
                        det.SetProperty(dr);
                        decimal valor = NNDecimal(dr[ConstantesDB.PREUNIVALOR]);
                        StockHelper.Article.CODIGO_ = NNString(dr[ConstantesDB.CODART]);
                        // With additional values configured, the extra amount is taken out of the
                        // unit price before saving.
                        if (!string.IsNullOrEmpty(ValoresAdicionalesTitulo) && valor != 0)
                            det.PREUNI_ = det.PREUNI_ - valor;
                        // Si la linea no tiene numero interno es un nuevo registro
                        if (NNInt32(dr[ConstantesDB.NUMINT]) == 0)
                        {
                            // A line without an internal number is new. It is linked to this
                            // header and its price is converted to the base currency, for example
                            // 5 × 200 = 1000. The general cost center, when set, replaces the
                            // line's own.
                            det.NUMERO_ = Cab.NUMINT_;
                            det.ORDEN_ = NNInt16(Orden);
                            det.PREUNI_ = Math.Round(det.PREUNI_ * Cab.TASA_, 4);
                            det.CENCOS_ = NNInt16(CentroDeCostoGral == 0 ? det.CENCOS_ : CentroDeCostoGral);
                            det.ESHIJO_ = false;
                            // A parent with visible children is hidden from printing when
                            // NOImprimePadres is on, unless the line already has a print flag.
                            if (det.NOIMPR_ == 0)
                                det.NOIMPR_ = NNInt16((SolapaHijos && NNBoolean(dr[ConstantesDB.SOLOLECTURA]) && NOImprimePadres) ? 1 : 0);
                            if (!det.Agregar(false, ref strErr))
                            {
                                throw new Exception(ConstantesGenerales.NoSePudoAgregarElArticulo + det.CODART_ + ConstantesDB.prefijoNombreHasta + strErr);
                            }
                        }
                        else
                        {
                            //Si esta validado
                            if (!det.Validar())
                            {
                                // An existing line is reloaded first, then the grid values are
                                // applied again before its price is converted and it is modified.
                                throw new Exception(ConstantesGenerales.NoSePudoOpitenerElArticulo + det.CODART_);
                            }
                            det.SetProperty(dr);
                            det.PREUNI_ = Math.Round(det.PREUNI_ * Cab.TASA_, 4);
                            det.CENCOS_ = NNInt16(CentroDeCostoGral == 0 ? det.CENCOS_ : CentroDeCostoGral);
                            if (!det.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                            {
                                throw new Exception(ConstantesGenerales.NoSePudoActualizarElArticulo + strErr);
                            }
                        }// si hay error al actualizar o agregar la linea
                        // Modificar hijos composicion
                        if (SolapaHijos)
                        {
                            // Read-only parents resync their children with the current composition
                            // table. Other lines pass null, which deletes any stored children.
                            DataTable comp = NNBoolean(dr[ConstantesDB.SOLOLECTURA]) ? DsComposiciones.Tables["COM_" + NNInt32(dr[ConstantesDB.NUMPAD]).ToString()] : null;
                            RegrabarHijosComposicion(dr, comp, det.CENCOS_, ref strErr);
                        }

                        // When per-sale discounts are active, the discount ids listed in the
                        // line's OBSERV_ are each stored or updated for this line.
                        if (EN.PH.Setear(ConstantesDB.PHDESCUENTOSXVENTAACTIVAR) && EN.PH.BOOLE1_)
                        {
                            // Guardo los Descuentos por venta
                            string strDtoCadena = NNString(dr[ConstantesDB.OBSERV_]);
                            if (!string.IsNullOrEmpty(strDtoCadena))
                            {
                                DTOS_X_NOCON DtosXRenglon = new DTOS_X_NOCON(EN);
                                string[] strDtoSplit = strDtoCadena.Split(ConstantesDB.concateno.ToCharArray());
                                foreach (string cadDtoStr in strDtoSplit)
                                {
                                    DtosXRenglon.DESCUE_ = NNInt32(cadDtoStr);
                                    DtosXRenglon.NOCONT_ = det.NUMINT_;
                                    DtosXRenglon.ModificarAgregar();
                                }
                            }
                        }
                    }//fin FOR de DETALLE
                }

                // Tambien dejo la cuentas y el vendedor, por cambio en %
                if (!Ven.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                {
                    // The vendor record is saved too, with the message
                    // "NoSePudoActualizarVendedor" on failure.
                    throw new Exception(ConstantesGenerales.NoSePudoActualizarVendedor + strErr);
                }
                // Transportes
                if (ConTransportes)
                {
                    if (!MovTran.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                    {
                        throw new Exception(ConstantesGenerales.NoSePudoActualizarObra + strErr);
                    }
                }

                // The address and work links are replaced the same way as in Grabar.
                this.GrabarDomicilioCuenta(ref strErr);
                this.GrabarObra(ref strErr);
                // Y listo grabo en el Sinc
                string ObservLogySinc = ConstantesDB.SeaVacioWhere + ConstantesDB.ModificacionMovimiento + Cab.NUMINT_ + ConstantesDB.separadorEntreDatos + Cab.COMPRO_ + ConstantesDB.separadorEntreDatos + Com.LABEL_ + ConstantesDB.separadorEntreDatos + NroComMostrar + ConstantesGenerales.MasEspaciosInicio + Cuenta.NOMBRE_ + ConstantesDB.separadorEntreDatos + Cab.OBSERV_ + ConstantesDB.TotIgual + Cab.TOTAL_.ToString();
                EN.GraboTran(Com.TABLA_, ConstantesGenerales.COMPROBANTESDB_MODIFICAR, Cab.DEPORI_, Cab.NUMINT_, Com.CODIGO_, 2, ObservLogySinc, PtoVta, Cuenta.ZONA_);
                EN.GrabarLog(UseCase, ObservLogySinc, Cab.NUMINT_, ConstantesDB.SeaVacioWhere);
                EN.DB.FinTransaccion();
                return true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                strErr = ex.Message;
                return false;
            }

        }
        public bool ModificarAplicado(ref string strErr)
        {
            return ModificarAplicado(ref strErr, null);
        }
        public bool ModificarAplicado()
        {
            string strErr = ConstantesDB.SeaVacioWhere;
            return ModificarAplicado(ref strErr, null);
        }
        /// <summary>
        /// Only header-level data is updated. The lines are not touched. When Log is null, no
        /// log entry is written.
        /// </summary>
        public bool ModificarAplicado(ref string strErr, LOGS Log)
        {
            // Writes the header, vendor, transport, address and work in one transaction; any
            // failure rolls all of it back and returns false with the message.
            try
            {
                EN.DB.InicioTransaccion();
                if (!Cab.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                {
                    throw new Exception(ConstantesGenerales.ElComprobanteAnteriorNoSePudoActualizar + strErr);
                }
                // Tambien dejo la cuentas y el vendedor, por cambio en %
                if (!Ven.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                {
                    throw new Exception(ConstantesGenerales.NoSePudoActualizarVendedor + strErr);
                }
                // Transportes
                if (ConTransportes)
                {
                    if (!MovTran.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                    {
                        throw new Exception(ConstantesGenerales.NoSePudoActualizarObra + strErr);
                    }
                }
                this.GrabarDomicilioCuenta(ref strErr);
                this.GrabarObra(ref strErr);
                if (Log != null)
                    EN.GrabarLog(Log.CASOUS_, Log.OBSERV_, Log.PKNUME_, Log.PKTEXT_);
                EN.DB.FinTransaccion();
                return true;
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                strErr = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Deletes or annuls the voucher with the given internal number. It starts, commits and
        /// rolls back a transaction only when none is open; otherwise it joins the caller's.
        /// Exceptions are rethrown after any rollback.
        /// </summary>
        public bool Eliminar(int NInt, DateTime FecAnu = default(DateTime), bool SoloAnular = false, bool ConSeriales = false)
        {
            bool IniciaTransaccion = !(EN.DB.HayTransaccionActiva());
            try
            {
                if (IniciaTransaccion)
                {
                    EN.DB.InicioTransaccion();
                }
                //Elimino registros en tablas
                BEComproNoCon CNoC = new BEComproNoCon(EN);
                // The voucher is loaded into a separate instance, so the state of this instance
                // stays untouched. An empty code means the number was not found, which throws.
                CNoC.SetearDatos(NInt, ConstantesDB.SeaVacioWhere, false);
                if (string.IsNullOrEmpty(CNoC.Codigo))
                {
                    throw new Exception(ConstantesGenerales.NoSeEncotroElNroInterno + NInt.ToString());
                }
                EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, NInt);

                // Desvinculo el comprobante de los operadores
                var ConsultaUsuarcio = "Update USUARCIO set NOCON = 0, DOCON = 0 where NOCON = @NUMINT";
                // Operator records pointing to this voucher are unlinked before the header is
                // deleted or annulled.
                if (!EN.DB.Execute(ConsultaUsuarcio))
                {
                    throw new Exception(ConstantesGenerales.NoSePudoAnularElComprobanteEnOperadores);
                }
                ConsultaUsuarcio = "Update USUARVE set NOCON = 0, DOCON = 0 where NOCON = @NUMINT";
                if (!EN.DB.Execute(ConsultaUsuarcio))
                {
                    throw new Exception(ConstantesGenerales.NoSePudoAnularElComprobanteEnOperadores);
                }
                // Serial links are deleted only when ConSeriales is passed.
                if (ConSeriales)
                {
                    ConsultaUsuarcio = "Delete from  SERIALESNOCON where NOCON =@NUMINT";
                    if (!EN.DB.Execute(ConsultaUsuarcio))
                    {
                        throw new Exception(ConstantesGenerales.NoSePudoEliminarSeriales);
                    }
                }
                string strErr = ConstantesDB.SeaVacioWhere;
                // A full delete removes the address and work links and the header. SoloAnular only
                // stamps the annulment date and keeps the voucher.
                if (!SoloAnular)
                {
                    this.EliminarDomicilioCuenta(NInt, ref strErr);
                    this.EliminarObra(NInt, ref strErr);
                    if (!CNoC.Cab.Eliminar(ConstantesSQL.SeaVacioWhere, false, ref strErr))
                    {
                        throw new Exception(ConstantesGenerales.NoSePudoEliminarElComprobante + strErr);
                    }
                }
                else
                {
                    CNoC.Cab.FECANU_ = FecAnu;
                    if (!CNoC.Cab.Modificar())
                    {
                        throw new Exception(ConstantesGenerales.NoSePudoAnularElComprobante);
                    }
                }
                string ObservLogySinc = CNoC.Cab.COMPRO_ + ConstantesDB.separadorEntreDatos + CNoC.Com.LABEL_ + ConstantesDB.separadorEntreDatos + CNoC.NroComMostrar + ConstantesGenerales.MasEspaciosInicio + CNoC.Cuenta.NOMBRE_ + ConstantesDB.separadorEntreDatos + CNoC.Cab.OBSERV_ + ConstantesDB.TotIgual + CNoC.Cab.TOTAL_.ToString();
                string strCasOus = ConstantesGenerales.COMPROBANTESDB_BORRAR;
                // Annulment and deletion log under different case codes; both record the change
                // for synchronization.
                if (SoloAnular)
                {
                    strCasOus = ConstantesGenerales.ANULARELCOMPROBANTEENLOGS;
                    EN.GrabarLog(UseCase, ObservLogySinc, CNoC.Cab.NUMINT_, ConstantesDB.SeaVacioWhere);
                }
                else
                {
                    EN.GrabarLog(ConstantesGenerales.COMPROBANTESDB_ELIMIMARCOMPRONOCON, ObservLogySinc, CNoC.Cab.NUMINT_, ConstantesDB.SeaVacioWhere);
                }
                EN.GraboTran(CNoC.Com.TABLA_, strCasOus, CNoC.Cab.DEPORI_, CNoC.Cab.NUMINT_, CNoC.Com.CODIGO_, 2, ObservLogySinc, CNoC.PtoVta, CNoC.Cuenta.ZONA_);
                if (IniciaTransaccion)
                {
                    EN.DB.FinTransaccion();
                }
                return true;
            }
            catch (Exception ex)
            {
                if (IniciaTransaccion)
                {
                    EN.DB.RollbackTransaccion();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Same balance query as Saldo, but it queries every time and keeps no cache.
        /// </summary>
        public decimal GetSaldo(DateTime fecha = default(DateTime), int nPre = -2)
        {
            string SQL = Queries.GetSaldo() + (object.Equals(fecha, default(DateTime)) ? ConstantesDB.SinDefinir : ConstantesDB.DesdeFecha).ToString() + (nPre != -2 ? ConstantesDB.DebeExistir : ConstantesDB.SinDefinir).ToString();
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, Cab.CTACTE_);
            if (!object.Equals(fecha, default(DateTime)))
            {
                EN.DB.AddParameter<DateTime>(ConstantesDB.Columna_FECHA_, fecha);
            }
            if (nPre != -2)
            {
                EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT_CTACTE, nPre);
            }

            return EN.DB.GetDecimal(SQL);
        }

        /// <summary>
        /// Returns the VAT regime name, a period, the account's tax id, a dash and the account
        /// observations.
        /// </summary>
        public string GetRIVA()
        {
            RegIVA.NUMERO_ = Cuenta.REGIVA_;
            RegIVA.Validar();
            return RegIVA.NOMBRE_ + ". " + Cuenta.CUIT_ + "-" + Cuenta.OBSERV_;
        }

        /// <summary>
        /// VAT is discriminated when the account's regime number is 1 or when that regime is
        /// flagged DISIVA_. The regime is validated again on each call, and CalcSubTot and AddArt
        /// call this for every line.
        /// </summary>
        public bool GetDiscrIVA()
        {
            // Discrimino IVA si es  en 1 inscripto o si viene desde la cuenta en 1
            RegIVA.NUMERO_ = Cuenta.REGIVA_;
            RegIVA.Validar();
            return Cuenta.REGIVA_ == 1 || RegIVA.DISIVA_;
        }

        /// <summary>
        /// A letter configured on the voucher code wins. Otherwise the letter depends on who
        /// issues: sales and payment retentions pass the company regime first, purchases and
        /// collection retentions pass the account's first. Any other type gets SinLetra.
        /// </summary>
        public string GetLetra()
        {
            if (string.IsNullOrEmpty(Com.LETRA_.Trim()))
            {
                // Si no es una letra para todos los comprobantes. Veo la emisora
                if (EsVentas || EsRetPago)
                {
                    return this.GetLetraEmisora(EN.Empresa.REGIVA_, Cuenta.REGIVA_);
                }
                else if (EsCompras || EsRetCobro)
                {
                    return this.GetLetraEmisora(Cuenta.REGIVA_, EN.Empresa.REGIVA_);
                }
                else
                    return ConstantesGenerales.SinLetra;
            }
            else
                return Com.LETRA_.Trim();
        }

        /// <summary>
        /// Reads the cost center stored for this voucher's internal number.
        /// </summary>
        public Int16 GetCenCos()
        {
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, Cab.NUMINT_);
            return NNInt16(EN.GetNumber(Queries.GetCenCos));
        }

        /// <summary>
        /// A category of 0 means the account's category.
        /// </summary>
        public DataTable GetListas(Int16 idCat = 0)
        {
            if (idCat == 0)
            {
                idCat = Cuenta.CATEGO_;
            }
            string postHaving = ConstantesDB.SeaVacioWhere;
            if (EN.PH.Setear(Queries.DesdeAndHasDeListaXLinea))
            {
                postHaving = EN.PH.TEXTO1_;
            }
            DataTable dbl = new DataTable();
            // With SoloSubePrecio, lists whose DESDE..HASTA range holds the category and that have
            // B2B set are returned, for example category 3 within 1..5. They are ordered by the
            // configured TEXTO1_ text. Otherwise the list category must match exactly.
            if (SoloSubePrecio)
            {
                LisPre.Consultar(dbl, "  Where DESDE <= " + idCat.ToString() + " and HASTA >= " + idCat.ToString() + " and B2B = 1 " + (SoloListasXTipoPresupuesto ? " and PRESUPUESTO = " + (EsPresupuesto ? 1 : 0).ToString() : ConstantesDB.SeaVacioWhere) + " order by " + postHaving);
            }
            else
            {
                // SoloListasXTipoPresupuesto also limits the lists to budget or non-budget ones
                // according to EsPresupuesto.
                LisPre.Consultar(dbl, "  Where CATEGO = " + idCat.ToString() + (SoloListasXTipoPresupuesto ? " and PRESUPUESTO = " + (EsPresupuesto ? 1 : 0).ToString() : ConstantesDB.SeaVacioWhere));
            }
            return dbl;
        }
        /// <summary>
        /// Builds a search helper over the same lists as GetListas. Unlike GetListas, the
        /// exact-category branch here also requires B2B.
        /// </summary>
        public SylaVel.BuscadorHelper GetBusHelperListas(Int16 idCat = 0)
        {
            SylaVel.BuscadorHelper Retorno = new SylaVel.BuscadorHelper(EN)
            {
                CampoPK = CodConstante.NUMERO_,
                SQLSelect = Queries.GetBusHelperListas,
            };
            if (idCat == 0)
            {
                idCat = Cuenta.CATEGO_;
            }
            string postHaving = ConstantesDB.SeaVacioWhere;
            if (EN.PH.Setear(Queries.DesdeAndHasDeListaXLinea))
            {
                postHaving = EN.PH.TEXTO1_;
            }
            if (SoloSubePrecio)
            {
                Retorno.SQLWhereFijo = "DESDE <= " + idCat.ToString() + " and HASTA >= " + idCat.ToString() + " and B2B = 1 ";
                // Orders by range width first, so a list for 3..3 (width 1) comes before one for
                // 1..5 (width 5), then by the configured text.
                Retorno.SQLOrden = "HASTA - DESDE + 1, " + postHaving;
            }
            else
            {
                Retorno.SQLWhereFijo = "CATEGO = " + idCat.ToString() + " and B2B = 1 ";
            }
            if (SoloListasXTipoPresupuesto)
            {
                Retorno.SQLWhereFijo += " and PRESUPUESTO = " + (EsPresupuesto ? 1 : 0).ToString();
            }
            // The helper shows the list number (width 30) and the description (width 70, table
            // alias L) in a 500-wide window.
            Retorno.Campos_ = new List<DataColumn>() { new DataColumn(ConstantesDB.NUMERO, Type.GetType(ConstantesGenerales.Int16Net)) };
            Retorno.Campos_[0].ExtendedProperties.Add(ConstantesDB.Ancho, 30);
            Retorno.Campos_[0].Caption = ConstantesGenerales.Codigo;
            Retorno.Campos_.Add(new DataColumn("DESCRI", Type.GetType(ConstantesGenerales.StringNet)));
            Retorno.Campos_[1].ExtendedProperties.Add(ConstantesDB.Ancho, 70);
            Retorno.Campos_[1].ExtendedProperties.Add(ConstantesDB.AliasTabla, "L");
            Retorno.Campos_[1].Caption = ConstantesGenerales.Nombre;
            Retorno.Ancho_ = 500;
            Retorno.CampoAMostrar = "DESCRI";
            Retorno.MuestraPK_ = true;
            return Retorno;
        }
        /// <summary>
        /// Builds the rule table once and caches it. A separate environment instance is created for
        /// the query and disposed afterwards.
        /// </summary>
        public DataTable GetReglas(bool Refrescar = false, int IDComproRegla = 0)
        {

            if (dtReglas_ == null || Refrescar)
            {
                var en = Entorno.GetInstance(false);
                Sistema Sist = new Sistema(en); // Instancio esta clase, encapsula tema pedidos
                // Passes the account, voucher code and many filters taken from the configuration
                // to the rule query: state, stock, deposit, rule voucher, prepared-only,
                // children-only and not-expired.
                dtReglas_ = Sist.GetReglas(Cuenta.NUMINT_, Codigo, EstadoPermitido, MuestraStkEnReglas, NNInt16(DepositoXDef), IDComproRegla, SoloPreparadosPorRegla, Com.DESCPR_, PasaSoloHijos, TraerSoloNoVencidosPorRegla);
                en.Dispose();
            }
            return dtReglas_;
        }
        /// <summary>
        /// Uses the article currently loaded in StockHelper.Article, so SetArticulo or another load
        /// must run first.
        /// </summary>
        public decimal GetPrecioProveedor(int prov)
        {
            EN.DB.AddParameter<string>(ConstantesDB.Columna_ARTI, StockHelper.Article.CODIGO_);
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, prov);
            return EN.DB.GetDecimal(Queries.GetPUNITIProveedor);
        }
        /// <summary>
        /// Loads a line's article and fills its unit, tax, location, list, composition, price and
        /// cost columns. It returns true whether or not the article validates; an unknown article
        /// leaves the row unchanged.
        /// </summary>
        public bool SetArticulo(DataRow row, bool planchaDescri = false, bool SoloPrecios = false)
        {
            // The article code is read from the DOSPOCODART column.
            string artStr = "DOSPOCODART";
            StockHelper.Article.CODIGO_ = NNString(row[artStr]);
            if (StockHelper.Article.Validar())
            {
                if (planchaDescri)
                {
                    row["DESCRI"] = StockHelper.Article.DESCRI_;
                }
                // In unit mode, COLOREO gets units per package (1 when unset) and DOSPOLISTA2 the
                // article's unit. If a quantity exists and the chosen unit differs from the
                // article's, 2 packages of 12 become 24 in CANTI, KILOS and UNIDAD.
                if (MuestraColumnaEnUnidad > 0)
                {
                    row["COLOREO"] = (StockHelper.Article.CANTID_ == 0 ? 1 : StockHelper.Article.CANTID_);
                    row["DOSPOLISTA2"] = StockHelper.Article.UNIDAD_;
                    if (NNDecimal(row[ConstantesDB.CANTI]) != 0 && MuestraColumnaEnUnidad != StockHelper.Article.UNIDAD_)
                    {
                        row["CANTI"] = (NNDecimal(row["COLOREO"]) * NNDecimal(row[ConstantesDB.CANTI]));
                        row["KILOS"] = row["CANTI"];
                        row[ConstantesDB.UNIDAD] = NNDecimal(row[ConstantesDB.CANTI]);
                    }
                }
                else if (AceptaCantidadDePresentacion)
                {
                    row["COLOREO"] = (StockHelper.Article.CANTID_ == 0 ? 1 : StockHelper.Article.CANTID_);
                    row["VCGDE"] = StockHelper.Article.PRESEN_;
                }
                // Budgets carry no tax rate; other vouchers take the article's VAT rate.
                if (EsPresupuesto)
                {
                    row[ConstantesDB.IMPUES] = 0;
                }
                else
                {
                    row[ConstantesDB.IMPUES] = StockHelper.Article.IVA_;
                }
                row["IMPRESION"] = StockHelper.Article.IMPINT_;
                // With ConCantid1, an empty quantity becomes the presentation amount, with PUNTOR
                // 1, when presentations are accepted, or 1 otherwise.
                if (ConCantid1 && NNDecimal(row[ConstantesDB.CANTI]) == 0)
                {
                    if (AceptaCantidadDePresentacion)
                    {
                        row["PUNTOR"] = 1;
                        row[ConstantesDB.CANTI] = row["COLOREO"];
                    }
                    else
                    {
                        row[ConstantesDB.CANTI] = 1;
                    }
                }
                row["OBSPAR"] = StockHelper.Article.MUESTK_;
                row["INTERNO"] = StockHelper.Article.PESO_;
                // The location is set unless SoloPrecios is passed and the line already has one.
                // With per-line locations, the deposit comes from the header, then the default,
                // then the user, and the default position's name is shown.
                if (!SoloPrecios || NNInt32(row[ConstantesDB.SC]) == 0)
                {
                    if (VerUbicacionXLinea)
                    {
                        Int16 Deposito = (Cab.DEPOSI_ != 0 ? Cab.DEPOSI_ : NNInt16(DepositoXDef));
                        Deposito = Deposito == 0 ? EN.Usuario.DEPOSI_ : Deposito;
                        row[ConstantesDB.SC] = StockHelper.ObtenerPosicionXDefecto(StockHelper.Article.CODIGO_, EsVentas, Deposito);
                        UBICACIONES_ART Ubi = new UBICACIONES_ART(EN) { NUMERO_ = NNInt32(row[ConstantesDB.SC]) };
                        if (Ubi.Validar())
                        {
                            row[ConstantesDB.SELECCIONA] = Ubi.NOMBRE_;
                        }
                    }
                    else
                    {
                        row[ConstantesDB.SC] = StockHelper.Article.UBICAC_;
                    }
                }
                row["CONSER"] = StockHelper.Article.CONSER_;
                // With serial numbers, the serial id currently held in StockHelper.Serial is
                // stored in PRENOESTALIZA.
                if (ConNrosSerie && StockHelper.Article.CONSER_)
                {
                    row["PRENOESTALIZA"] = StockHelper.Serial.NUMINT_;
                }
                // Rate from the article's currency to the header currency on the header date; it
                // converts costs and prices below.
                decimal Tasa = TesoreriaHelper.ObtenerTasa(StockHelper.Article.MONEDA_, Cab.MONEDA_, Cab.FECHA_);
                Int16 Lista = 1;
                // List 1 is used unless lists are shown or the voucher takes a work with an
                // account. With per-line lists, the row's TALLER list is used when GetListas
                // offers it; otherwise the main list stays and its name is shown.
                bool EsComproComun = PideObra && !ObraSinCuenta;
                if (MuestraListas || EsComproComun)
                {
                    Lista = NNInt16(LisPre.NUMERO_);
                    //Guardo la lista principal por si no existe la lista a venir
                    if (ListasXLinea && !EsComproComun)
                    {
                        var Listas = GetListas();
                        if (Listas.Select("NUMERO = " + NNInt16(row["TALLER"])).Length > 0)
                            Lista = NNInt16(row["TALLER"]);
                        else
                            row[ConstantesDB.SELECCIONA] = LisPre.DESCRI_;
                    }

                }
                row["ESCOMP"] = StockHelper.Article.ESCOMP_;
                // Composed articles load their composition before pricing, because menu-type
                // prices are summed from the children.
                if (SolapaHijos && StockHelper.Article.ESCOMP_)
                {
                    SetComposicion(row, Lista, NNDecimal(row[ConstantesDB.CANTI]));
                }
                // An active offer replaces the line description with the article's offer
                // description.
                if (StockHelper.SetOferta(EN.FechaServer(), EsCompras))
                {
                    row["DESCRI"] = StockHelper.Article.DESCRI_;
                }
                decimal preUnit = 0;
                // Purchases price from the replacement cost converted by the rate. Menu-type
                // compositions sum each child's price times quantity, and INTERNO accumulates
                // INTERNOP times quantity. The PREDETERMCOM table for the NUMPAD must exist in
                // DsComposiciones.
                if (EsCompras)
                {
                    if (SolapaHijos && StockHelper.Article.ESCOMP_)
                    {
                        switch ((FuncionesComunes.ETipoComp)StockHelper.Article.TIPCOM_)
                        {
                            case FuncionesComunes.ETipoComp.composicion:
                            case FuncionesComunes.ETipoComp.composicionstock:
                                preUnit = StockHelper.Article.COSREP_ * Tasa;
                                break;
                            case FuncionesComunes.ETipoComp.menuwm:
                            case FuncionesComunes.ETipoComp.menuwmstock:
                                row[ConstantesDB.INTERNO] = 0;
                                foreach (DataRow drHijo in DsComposiciones.Tables[ConstantesDB.PREDETERMCOM + NNInt16(row[ConstantesDB.NUMPAD]).ToString()].Rows)
                                {
                                    preUnit += NNDecimal(drHijo[ConstantesDB.PRECIO]) * NNDecimal(drHijo[ConstantesDB.CANTI]);
                                    row[ConstantesDB.INTERNO] = NNDecimal(row[ConstantesDB.INTERNO]) + (NNDecimal(drHijo[ConstantesDB.INTERNOP]) * NNDecimal(drHijo[ConstantesDB.CANTI]));
                                }
                                break;
                        }
                    }
                    else
                    {
                        preUnit = StockHelper.Article.COSREP_ * Tasa;
                    }
                    row[ConstantesDB.PRECIOAUX] = preUnit;
                    row[ConstantesDB.PRECIOINI] = preUnit;
                    // The article's discount is applied unless the setting
                    // VALORESVENTASARTICULOXXCUENTA has TEXTO1_ equal to TEXTOSI.
                    if (!EN.PH.Setear("VALORESVENTASARTICULOXXCUENTA") || !(EN.PH.TEXTO1_ == ConstantesGenerales.TEXTOSI))
                    {
                        row[ConstantesDB.PUNTOR] = StockHelper.Article.BONIFI_;
                        row["BONOTA"] = StockHelper.Article.BONIFI_;
                    }
                    // Without VAT discrimination, both prices are gross, for example 100 at 21 %
                    // gives 121. With it, PRECIOINI stays net and only PRECIOSINIVA is gross.
                    if (!GetDiscrIVA())
                    {
                        row[ConstantesDB.PRECIOINI] = Math.Round(preUnit * (1 + (StockHelper.Article.IVA_ / 100)), 4);
                        row[ConstantesDB.PRECIOSINIVA] = row[ConstantesDB.PRECIOINI];
                    }
                    else
                    {
                        row[ConstantesDB.PRECIOSINIVA] = Math.Round((preUnit * (1 + (StockHelper.Article.IVA_ / 100))), 4);
                    }
                    // In purchases IMPUES is then replaced by PRECIOAUX/100 × IMPINT_, for example
                    // 100 and 8 give 8. When IMPINT_ is non-zero, that amount is also added to
                    // PRECIOSINIVA.
                    row[ConstantesDB.IMPUES] = Math.Round(NNDecimal(row[ConstantesDB.PRECIOAUX]) / 100 * StockHelper.Article.IMPINT_, 4);
                    if (StockHelper.Article.IMPINT_ != 0)
                    {
                        row[ConstantesDB.PRECIOSINIVA] = NNDecimal(row[ConstantesDB.PRECIOSINIVA]) + (NNDecimal(row[ConstantesDB.PRECIOAUX]) / 100 * StockHelper.Article.IMPINT_);
                    }
                }
                else
                {
                    // Sales take the price from the chosen list and rate, and GetPrecio also
                    // returns the minimum discount and the list discount. Menu-type children are
                    // priced one by one, and each child's price is kept in PRECIOFIJO for saving.
                    decimal minDto = 0;
                    decimal dtoLista = 0;
                    if (SolapaHijos && StockHelper.Article.ESCOMP_)
                    {
                        switch ((FuncionesComunes.ETipoComp)StockHelper.Article.TIPCOM_)
                        {
                            case FuncionesComunes.ETipoComp.composicion:
                            case FuncionesComunes.ETipoComp.composicionstock:
                                preUnit = StockHelper.GetPrecio(Lista, Tasa, ref minDto, ref dtoLista);
                                break;
                            case FuncionesComunes.ETipoComp.menuwm:
                            case FuncionesComunes.ETipoComp.menuwmstock:
                                row[ConstantesDB.INTERNO] = 0;
                                foreach (DataRow drHijo in DsComposiciones.Tables[ConstantesDB.PREDETERMCOM + NNInt16(row[ConstantesDB.NUMPAD]).ToString()].Rows)
                                {
                                    decimal precio = StockHelper.GetPrecio(Lista, Tasa, ref minDto, ref dtoLista, NNString(drHijo[ConstantesDB.DESCRI.Trim()]), false);
                                    drHijo["PRECIOFIJO"] = precio;
                                    preUnit += precio * NNDecimal(drHijo[ConstantesDB.CANTI]);
                                    row[ConstantesDB.INTERNO] = NNDecimal(row[ConstantesDB.INTERNO]) + (NNDecimal(drHijo[ConstantesDB.INTERNOP]) * NNDecimal(drHijo[ConstantesDB.CANTI]));
                                }
                                break;
                        }
                    }
                    else
                    {
                        preUnit = StockHelper.GetPrecio(Lista, Tasa, ref minDto, ref dtoLista);
                    }
                    // Configured additional values may change the price, based on the article's
                    // group, model, type and the account's category, zone and vendor.
                    if (!string.IsNullOrEmpty(ValoresAdicionalesTitulo))
                        StockHelper.AgregarValoresAdicionales(row, ref preUnit, StockHelper.Article.SUBRUB_, StockHelper.Article.MODELO_, StockHelper.Article.CODIGO_, Lista, StockHelper.Article.TIPPRO_, Cuenta.NUMINT_, Cuenta.CATEGO_, Cuenta.ZONA_, Cab.VENDED_);
                    row[ConstantesDB.PRECIOAUX] = preUnit;
                    row[ConstantesDB.PRECIOINI] = preUnit;
                    row[ConstantesDB.LISPRE] = Lista;
                    row[ConstantesDB.MINDTO] = minDto;
                    row[ConstantesDB.DTOLISTA] = dtoLista;
                    // Applies the account's per-sale discounts to the line.
                    SetDtoXVenta(row, Cuenta.NUMINT_);
                    if (HayDtoQueSumaPagoATermino(row))
                    {
                        DataRow PagoTermino = GetRowPagoATermino();
                        if (PagoTermino != null)
                        {
                            decimal prePago = NNDecimal(PagoTermino[ConstantesDB.PORCENTAJE_]);
                            decimal preDesc = NNDecimal(row["PUNTOR"]);
                            // Only applies when a discount counts toward prompt payment. The line
                            // discount cancels out of the formula, so the list price becomes
                            // price/(1 − rate/100). For example, 100 with a 5 % rate gives about
                            // 105.26.
                            preUnit = (preUnit - (preUnit / 100) * preDesc) / ((1 - preDesc / 100) * (1 - prePago / 100));
                            row[ConstantesDB.PRECIOAUX] = preUnit; //precio lista
                        }
                    }
                    if (!GetDiscrIVA())
                    {
                        row[ConstantesDB.PRECIOINI] = Math.Round(preUnit * (1 + (StockHelper.Article.IVA_ / 100)), 4);
                        row[ConstantesDB.PRECIOSINIVA] = row[ConstantesDB.PRECIOINI];
                    }
                    else
                    {
                        row[ConstantesDB.PRECIOSINIVA] = Math.Round((preUnit * (1 + (StockHelper.Article.IVA_ / 100))), 4);
                    }
                    // IMPRESION receives the discounted replacement cost in the header currency,
                    // for example 50 less 10 % at rate 1 gives 45. Menu types replace it with each
                    // entry's quantity × cost × its own currency rate.
                    row["IMPRESION"] = (StockHelper.Article.COSREP_ - StockHelper.Article.COSREP_ / 100 * StockHelper.Article.BONIFI_) * Tasa;
                    if (StockHelper.Article.ESCOMP_)
                    {
                        switch ((FuncionesComunes.ETipoComp)StockHelper.Article.TIPCOM_)
                        {
                            case FuncionesComunes.ETipoComp.menuwm:
                            case FuncionesComunes.ETipoComp.menuwmstock:
                                DataTable dtEntradas = StockHelper.ConsultarComposicion(StockHelper.Article.CODIGO_, strWhere: ConstantesDB.SeaVacioWhere);
                                if (dtEntradas.Rows.Count > 0)
                                {
                                    decimal impres = 0;
                                    foreach (DataRow dr in dtEntradas.Rows)
                                    {
                                        decimal Taso = TesoreriaHelper.ObtenerTasa(NNInt16(dr["MONEDA"]), Cab.MONEDA_, Cab.FECHA_);
                                        impres += NNDecimal(dr[ConstantesDB.CANTI]) * NNDecimal(dr["IMPRESION"]) * Taso; // Tasa Segun moneda inicial a final
                                    }
                                    row["IMPRESION"] = impres;
                                }
                                break;
                        }
                    }
                    // INTERNOP is the internal tax on that cost, IMPRESION/100 × IMPINT_, and it
                    // is added to PRECIOSINIVA when non-zero.
                    row["INTERNOP"] = Math.Round(NNDecimal(row["IMPRESION"]) / 100 * StockHelper.Article.IMPINT_, 4);
                    if (StockHelper.Article.IMPINT_ != 0)
                    {
                        row[ConstantesDB.PRECIOSINIVA] = NNDecimal(row[ConstantesDB.PRECIOSINIVA]) + NNDecimal(row["INTERNOP"]);
                    }
                    // When the stock button is enabled, the available stock in the default deposit
                    // is shown.
                    if (BotonStkDep)
                    {
                        row["DOSCERO"] = StockHelper.ConsultarStockDisponible(StockHelper.Article.CODIGO_, DepositoXDef);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true if any discount type listed in the line's PAYSTV text exists and is flagged
        /// SUMCOB_.
        /// </summary>
        public bool HayDtoQueSumaPagoATermino(DataRow row)
        {
            string strDtoCadena = NNString(row[ConstantesDB.PAYSTV]);
            if (!string.IsNullOrEmpty(strDtoCadena))
            {
                TIPOS_DESCUENTOS tipDto = new TIPOS_DESCUENTOS(EN);
                string[] strDtoSplit = strDtoCadena.Split(ConstantesDB.concateno.ToCharArray());
                foreach (string cadDtoStr in strDtoSplit)
                {
                    tipDto.NUMERO_ = NNInt16(cadDtoStr);
                    if (tipDto.Validar() && tipDto.SUMCOB_)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Reapplies per-sale discounts to every row of the given table, then stores in BASEEDIT3
        /// the original price reduced by the new PUNTOR percentage. For example, 200 at 15 gives
        /// 170.
        /// </summary>
        public void CargaDtos(DataTable dt)
        {
            foreach (DataRow dr in dt.Rows)
            {
                SetDtoXVenta(dr, Cuenta.NUMINT_, true);
                // Luego de incluir dtos por regla, reajusto el precio a pagar al final con su nuevo porcentaje.
                decimal dtxv = NNDecimal(dr[ConstantesDB.PUNTOR]);
                decimal preOri = NNDecimal(dr[ConstantesDB.PRECIOSINIVAORIGINAL]);// Precio original sin descuentos
                decimal preConNuevoDescuento = preOri - ((preOri / 100) * dtxv);
                dr["BASEEDIT3"] = preConNuevoDescuento;
            }
        }
        /// <summary>
        /// Currency 0 or 1 uses the plain two-decimal format; any other currency puts its trimmed
        /// symbol before the format prefix.
        /// </summary>
        public string ObtenerFormatoMoneda()
        {
            if (Mon.NUMERO_ == 1 || Mon.NUMERO_ == 0)
            {
                return ConstantesDB.FORMATONumero2;
            }
            else
            {
                return Mon.SIMBOL_.Trim() + ConstantesDB.PrefijoFormatomoneda;
            }
        }
        /// <summary>
        /// Same lookup as NroAsiento, returning whether any linked entry exists. A missing code,
        /// number or, for purchases, account gives false.
        /// </summary>
        public bool YaExiste()
        {
            if (string.IsNullOrEmpty(Codigo) || string.IsNullOrEmpty(NroComGraba)) return false;
            EN.DB.AddParameter<string>(ConstantesDB.Columna_COMPRO_, Codigo);
            EN.DB.AddParameter<string>(ConstantesDB.Columna_NROCOM_, NroComGraba);
            if (EsCompras)
            {
                if (Cab.CTACTE_ == 0) return false;
                EN.DB.AddParameter<int>(ConstantesDB.Columna_CTACTE_, Cab.CTACTE_);
                return (EN.GetNumber(Queries.BuscoAsiCPPorCuentaAndNro) != 0);
            }
            else
                return (EN.GetNumber(Queries.MOVCONTABLES_BUSCAR_ASIENTE_POR_COMPRO_X_NROCOM) != 0);
        }

        public bool Validar()
        {
            string strErr = string.Empty;
            return Validar(ref strErr);
        }
        /// <summary>
        /// Checks the voucher and fills defaults before saving, and also changes state: it zeroes
        /// Cab.NUMINT_, removes empty lines, may reload the cart and recalculates the totals. It
        /// returns false with a message in strErr, and an exception also returns false with its
        /// message.
        /// </summary>
        public bool Validar(ref string strErr)
        {
            try
            {
                strErr = string.Empty;
                // Without a use case, one is built from "CPC" and the code.
                if (String.IsNullOrEmpty(this.UseCase))
                    UseCase = "CPC" + Codigo;
                Cab.NUMINT_ = 0;
                if (Cab.UNINEG_ == 0)
                    Cab.UNINEG_ = EN.Usuario.UNINEG_;
                if (Cab.COMPRO_ == string.Empty)
                {
                    strErr = "Falta completar el Código del Comprobante.";
                    return false;
                }
                // A number that does not produce 13 characters makes the base assign the next
                // number.
                if (NroComGraba.Length != 13)
                {
                    this.GetProximoNro(0, 0, false);// tomo y armo NroCom
                }
                Cuenta.NUMINT_ = Cab.CTACTE_;
                if (!Cuenta.Validar())
                {
                    strErr = "Debe ingresar una cuenta válida.";
                    return false;
                }
                // With PideObra, a work is required unless PermiteGrabarSinObra is set. A work
                // without an account only has to exist. Otherwise it must belong to this account,
                // and its price list becomes the header's list and factor.
                if (PideObra)
                {
                    if (MovObra.NUMOBR_ <= 0)
                    {

                        if (!PermiteGrabarSinObra)
                        {
                            strErr = "Debe ingresar una obra para este movimiento.";
                            return false;
                        }

                    }
                    else
                    {
                        if (ObraSinCuenta)
                        {
                            OBRAS Obr = new OBRAS(EN) { NUMINT_ = MovObra.NUMOBR_ };
                            if (!Obr.Validar())
                            {
                                strErr = "La obra ingresada no es válida.";
                                return false;
                            }
                        }
                        else
                        {
                            OBRAS ObrXC = new OBRAS(EN) { NUMINT_ = MovObra.NUMOBR_ };
                            if (!ObrXC.Validar() || ObrXC.CUENTA_ != Cab.CTACTE_)
                            {
                                strErr = "La obra ingresada no es válida o esta obra no pertenece a esta cuenta.";
                                return false;
                            }
                            LisPre.NUMERO_ = ObrXC.LISPRE_;
                            if (!LisPre.Validar())
                            {
                                strErr = "La lista de precio de la obra no es válida.";
                                return false;
                            }
                            Cab.LISPRE_ = LisPre.NUMERO_;
                            Cab.FACTOR_ = LisPre.FACTOR_;
                        }
                    }
                }
                // Missing header values get defaults: payment 2, due date equal to the date,
                // currency 1, rate 1, list 1, the user as responsible, vendor 1, state 1, and the
                // user's deposit for both deposit fields.
                if (Cab.FORPAG_ == 0) // hago una ficticia
                {
                    Cab.FORPAG_ = 2;
                }
                if (Cab.FECVEN_ == default(DateTime))
                    Cab.FECVEN_ = Cab.FECHA_;
                if (Cab.MONEDA_ == 0)
                {
                    Cab.MONEDA_ = 1;
                }
                if (Cab.TASA_ == 0)
                {
                    Cab.TASA_ = 1; // Tasa igual a 1 por defecto sobre la moneda 1 (pesos)
                }
                if (Cab.LISPRE_ == 0)
                {
                    Cab.LISPRE_ = 1;
                }
                if (LisPre.NUMERO_ == 0)
                {
                    LisPre.NUMERO_ = 1;
                }
                if (Cab.RESPON_ == 0)
                {
                    Cab.RESPON_ = EN.Usuario.NUMERO_;
                }
                if (Cab.VENDED_ == 0)
                {
                    Cab.VENDED_ = 1;
                }
                if (Cab.ESTADO_ == 0)
                {
                    Cab.ESTADO_ = 1;
                }
                if (Cab.DEPOSI_ == 0)
                {
                    Cab.DEPOSI_ = EN.Usuario.DEPOSI_;
                }
                if (Cab.DEPORI_ == 0)
                { 
                    Cab.DEPORI_ = EN.Usuario.DEPOSI_;
                }
                // When the detail-validation setting lists this code and has a query, every line's
                // DOSPOCODART must appear in that query's DOSPODESDE column. Otherwise the
                // configured message, or a default one, is returned.
                if (EN.PH.Setear(ConstantesDB.PHVALIDACIONDETALLE) && EN.PH.TEXTO1_ != String.Empty && EN.PH.TEXTO1_.Contains(Cab.COMPRO_) && EN.PH.MEMO1_ != String.Empty)
                {
                    DataTable dtMEMO1_ = EN.Query(EN.PH.MEMO1_);
                    DataTable dtWPF = DtDet();
                    if (dtMEMO1_ != null)
                    {
                        foreach (DataRow r in dtWPF.Rows)
                        {
                            string valorComparar = r["DOSPOCODART"].ToString();
                            if (!dtMEMO1_.AsEnumerable().Any(r1 => NNString(r1["DOSPODESDE"]) == valorComparar))
                            {
                                if (EN.PH.TEXTO2_ != String.Empty)
                                    strErr = EN.PH.TEXTO2_;
                                else
                                    strErr = "El artículo " + valorComparar + " No está habilitado, no se puede grabar el comprobante.";
                                return false;
                            }
                        }
                    }
                }
                // Date limits compare with the server date; with both flags on, only the server
                // date itself passes.
                if (BloqueaFechaMayor && Cab.FECHA_ > EN.FechaServer())
                {
                    strErr = "La Fecha solo puede ser igual o menor a la del Sistema , se aborta el ingreso";
                    return false;
                }
                if (BloqueaFechaMenor && Cab.FECHA_ < EN.FechaServer())
                {
                    strErr = "La Fecha solo puede ser igual o superior a la del Sistema , se aborta el ingreso";
                    return false;
                }
                //Cargo el carrito del cliente
                if (ActualizaCarrito)
                {
                    // With ActualizaCarrito, the lines are replaced from the cart before they are
                    // checked.
                    this.CargoCarritoDelCliente();
                }
                // recorro detalle
                DataRow dr = null;
                // Walks the rows backward so that removing a line with an empty code does not skip
                // the next one.
                for (int i = DtDet().Rows.Count - 1; i >= 0; i += -1)
                {
                    dr = DtDet().Rows[i];
                    // Todos menos eliminados
                    if (dr.RowState != System.Data.DataRowState.Deleted)
                    {
                        if (string.IsNullOrEmpty(NNString(dr[ConstantesDB.CODART]).Trim()))
                        {
                            DtDet().Rows.Remove(dr);
                        }
                        else
                        {
                            StockHelper.Article.CODIGO_ = NNString(dr[ConstantesDB.CODART]);
                            // A non-existent article stops validation. A missing description is
                            // filled from the article, and the list falls back to the header list,
                            // then 1. CTRCOM_ and SC fall back to 1.
                            if (!StockHelper.Article.YaExiste())
                            {
                                strErr = "El código " + StockHelper.Article.CODIGO_ + " No es válido.";
                                return false;
                            }
                            if (NNString(dr[ConstantesDB.DESCRI]) == string.Empty)
                            {
                                StockHelper.Article.Validar();
                                dr[ConstantesDB.DESCRI] = StockHelper.Article.DESCRI_;
                            }
                            if (NNInt16(dr[ConstantesDB.LISPRE]) == 0) // Me aseguro que tenga una lista valida
                            {
                                dr[ConstantesDB.LISPRE] = Cab.LISPRE_;
                            }
                            if (NNInt16(dr[ConstantesDB.LISPRE]) == 0) // Me aseguro que tenga una lista valida
                            {
                                dr[ConstantesDB.LISPRE] = 1;
                            }
                            if (NNInt16(dr[ConstantesDB.CTRCOM_]) == 0)
                            {
                                dr[ConstantesDB.CTRCOM_] = 1;
                            }
                            if (NNInt32(dr[ConstantesDB.SC]) == 0) // El sistema usa el 1 por defecto
                            {
                                dr[ConstantesDB.SC] = 1;
                            }
                            // A zero quantity is accepted only for lines allowed by
                            // AceptaCeroPorRegla. In unit mode other zero quantities become 1;
                            // otherwise they are rejected.
                            bool AceptarCero = AceptaCeroPorRegla(dr);
                            if (!AceptarCero && MuestraColumnaEnUnidad != 0 && NNDecimal(dr[ConstantesDB.CANTI]) == 0)
                            {
                                dr[ConstantesDB.CANTI] = 1;
                            }
                            if (!AceptarCero && NNDecimal(dr[ConstantesDB.CANTI]) == 0)
                            {
                                strErr = "La Cantidad del artículo " + StockHelper.Article.CODIGO_ + " no puede ser igual a cero.";
                                return false;
                            }
                            // When prices are shown and zero lines are blocked, a zero PRECIO2 is
                            // rejected. In sales, a zero PRECIO is also rejected when the article
                            // falls in the blocked range.
                            if (!OcultaPrecios && BloqueaLineaEnCero)
                            {
                                if (NNDecimal(dr[ConstantesDB.PRECIO2]) == 0)
                                {
                                    strErr = "El Precio del artículo " + StockHelper.Article.CODIGO_ + " no puede ser igual a cero.";
                                    return false;
                                }
                                if (EsVentas && NNDecimal(dr[ConstantesDB.PRECIO]) == 0 && EstaEnRangoBloqueado(StockHelper.Article.CODIGO_))
                                {
                                    strErr = "El Artículo " + NNString(dr[ConstantesDB.CODART]) + " del rubro " + StockHelper.Article.CODIGO_ + " no puede tener PRECIO en CERO";
                                    return false;
                                }
                            }
                            if (TieneCAE)
                            {
                                // With fiscal authorization, the article's delivery-note code must
                                // look like "product.extra" with both parts non-zero numbers. For
                                // example, "12.34" passes, while "12" and "0.5" fail.
                                string Aux = StockHelper.GetCodigoRemitoCarnico(StockHelper.Article.CODIGO_);
                                if (!Aux.Contains("."))
                                {
                                    strErr = "El artículo " + StockHelper.Article.CODIGO_ + " no es un artículo de los permitidos.";
                                    return false;
                                }
                                // Valido el interno y el rg1359 del articulo
                                int IDProducto = NNInt32(Aux.Split('.')[0]);
                                int IDEX = NNInt32(Aux.Split('.')[1]);
                                if (IDProducto == 0 || IDEX == 0)
                                {
                                    strErr = "El código " + Aux.Trim() + " del artículo " + StockHelper.Article.CODIGO_ + " no es válido.";
                                    return false;
                                }
                            }
                        }
                    }
                }
                if (NoDuplicarArticulos)
                {
                    // Duplicate article codes are searched in dtDet_ on the DOSPOCODART column.
                    string strRep = HayDuplicados(dtDet_, "DOSPOCODART");
                    if (!string.IsNullOrEmpty(strRep))
                    {
                        strErr = "El código " + strRep.Trim() + " Está repetido en varios renglones.";
                        return false;
                    }
                }
                // When stock is affected and locations are per line, every flagged line's position
                // must belong to the header's deposit.
                if (VerUbicacionXLinea && AfectaStock)
                {
                    string strComprobarDepositAndPosic = EstadoDepositosUbicaciones();
                    if (strComprobarDepositAndPosic != "OK")
                    {
                        strErr = strComprobarDepositAndPosic;
                        logger.Error(strErr);
                        return false;
                    }
                }
                // Totals are recomputed before the limits are checked: line count, negative or
                // zero total unless prices are hidden or zero is allowed, the amount limit, and
                // minimum profitability for sales.
                this.CalcTot();
                if (LimiteLineas > 0 && CanLineas > LimiteLineas)
                {
                    strErr = "No se admiten comprobantes con más de " + LimiteLineas.ToString() + " selecciones";
                    return false;
                }
                if (Cab.TOTAL_ < 0 && !OcultaPrecios)
                {
                    strErr = "El total del comprobante no puede ser negativo, Total:" + Cab.TOTAL_.ToString();
                    return false;
                }
                if (Cab.TOTAL_ == 0 && !OcultaPrecios && !AceptaMontoCero)
                {
                    strErr = "El total del comprobante no puede ser igual a cero, Total:" + Cab.TOTAL_.ToString();
                    return false;
                }
                // Controla que el total no sea mayor al configurado
                if (MontoLimite > 0 && Cab.TOTAL_ > this.MontoLimite)
                {

                    strErr = "El total del comprobante no puede supera los : $ " + MontoLimite.ToString("N2");
                    return false;
                }
                if (EsVentas && RentabilidadMinima != 0)
                {
                    CalcularRentabilidadGlobal();
                    if (Rentabilidad < RentabilidadMinima)
                    {
                        strErr = "No se admiten comprobantes con rentabilidad inferior al: " + RentabilidadMinima.ToString(ConstantesDB.Numero2) + "%";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns "OK", or the first mismatch as text, or the exception message. Only lines with
        /// ECOD1 equal to 1 are checked, and the position held in SC must belong to the header's
        /// deposit.
        /// </summary>
        public string EstadoDepositosUbicaciones()
        {
            string Retorno = "OK";
            try
            {
                UBICACIONES_ART Ubicacion = new UBICACIONES_ART(EN);
                foreach (DataRow dr in DtDet().AsEnumerable().Where(x => NNInt16(x["ECOD1"]) == 1))
                {
                    Ubicacion.NUMERO_ = NNInt32(dr[ConstantesDB.SC]);
                    Ubicacion.Validar();
                    if (Ubicacion.DEPOSI_ != Cab.DEPOSI_)
                    {
                        Retorno = "La posición " + NNString(dr[ConstantesDB.CODART]) + " Pertenece al Depósito " + Ubicacion.DEPOSI_.ToString() + ", en vez de " + Cab.DEPOSI_.ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Retorno = ex.Message;
                logger.Error( "Error al Controlar las Ubicaciones: " + ex.Message);
            }
            return Retorno;
        }
        /// <summary>
        /// Returns true when the numeric value of the code lies in the configured NUMER1_..NUMER2_
        /// range and its group is not exempt. Desde must be positive and Hasta above it. For
        /// example, with the range 1000..2000, code 1500 is blocked unless its group appears in the
        /// comma list TEXTO2_.
        /// </summary>
        public bool EstaEnRangoBloqueado(string sCod)
        {
            long Desde, Hasta;
            string CIvas;
            if (EN.PH.Setear(ConstantesDB.PHVALORESBLOQUEADOS))
            {
                Desde = NNInt64(EN.PH.NUMER1_);
                Hasta = NNInt64(EN.PH.NUMER2_);
                CIvas = EN.PH.TEXTO2_;
            }
            else
            {
                Desde = 0;
                Hasta = 0;
                CIvas = ConstantesDB.SeaVacioWhere;
            }

            if (Desde > 0 && Hasta > Desde && Val(sCod) >= Desde && Val(sCod) <= Hasta)
            {
                //Veo que rubros me exceptua "10000,20000,30000,"
                if (!string.IsNullOrEmpty(CIvas.Trim(' ')))
                {
                    EN.DB.AddParameter<string>(ConstantesDB.Columna_CODART_, sCod);
                    int rubro = EN.GetNumber(Queries.CodigoRubroOClaseBloqueadosPorSku);
                    foreach (string rubX in CIvas.Split(','))
                    {
                        if (rubro == NNInt32(rubX))
                            return false;
                    }
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Normalizes an optional date through NNDate.
        /// </summary>
        public DateTime ValidarFecha(DateTime? fec = null)
        {
            return NNDate(fec);
        }
        /// <summary>
        /// Converts the header from voucher currency to base currency. The total is recomputed from
        /// the parts before scaling and rounded to cents; the parts are rounded to 4 decimals. For
        /// example, NETO1 100 and IVA1 21 at rate 200 give a total of 24200.
        /// </summary>
        private void AplicoTasa()
        {
            Cab.TOTAL_ = Math.Round((Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_ + Cab.IVA1_ + Cab.IVA2_) * Cab.TASA_, 2);
            Cab.NETO1_ = Math.Round(Cab.NETO1_ * Cab.TASA_, 4);
            Cab.NETO2_ = Math.Round(Cab.NETO2_ * Cab.TASA_, 4);
            Cab.NOGRAB_ = Math.Round(Cab.NOGRAB_ * Cab.TASA_, 4);
            Cab.IVA1_ = Math.Round(Cab.IVA1_ * Cab.TASA_, 4);
            Cab.IVA2_ = Math.Round(Cab.IVA2_ * Cab.TASA_, 4);
            Cab.DESCUE_ = Math.Round(Cab.DESCUE_ * Cab.TASA_, 4);
            Cab.IMPINT_ = Math.Round(Cab.IMPINT_ * Cab.TASA_, 4);
        }
        /// <summary>
        /// Reverse of AplicoTasa, skipped when the rate is zero; rounding means a round trip can
        /// differ in the last decimals.
        /// </summary>
        private void DesAplicoTasa()
        {
            if (Cab.TASA_ != 0)
            {
                Cab.TOTAL_ = Math.Round((Cab.NETO1_ + Cab.NETO2_ + Cab.NOGRAB_ + Cab.IVA1_ + Cab.IVA2_) / Cab.TASA_, 2);
                Cab.NETO1_ = Math.Round(Cab.NETO1_ / Cab.TASA_, 4);
                Cab.NETO2_ = Math.Round(Cab.NETO2_ / Cab.TASA_, 4);
                Cab.NOGRAB_ = Math.Round(Cab.NOGRAB_ / Cab.TASA_, 4);
                Cab.IVA1_ = Math.Round(Cab.IVA1_ / Cab.TASA_, 4);
                Cab.IVA2_ = Math.Round(Cab.IVA2_ / Cab.TASA_, 4);
                Cab.DESCUE_ = Math.Round(Cab.DESCUE_ / Cab.TASA_, 4);
                Cab.IMPINT_ = Math.Round(Cab.IMPINT_ / Cab.TASA_, 4);
            }
        }
        /// <summary>
        /// Handler for the base Reset event. Clearing these fields makes the next access create
        /// empty instances.
        /// </summary>
        private void Reseteando()
        {
            Cab_ = null;
            Cuenta_ = null;
            dtDet_ = null;
            Ven_ = null;
        }

        /// <summary>
        /// Handler for the base CambiaCodigo event. It keeps the header code in step with Codigo.
        /// </summary>
        private void CambiarCodigo()
        {
            Cab.COMPRO_ = Codigo;
        }
        /// <summary>
        /// Forwards fiscal helper warnings and errors to subscribers of HayEvento.
        /// </summary>
        private void HayErrorFiscal(string cod, string descri)
        {
            if (HayEvento != null)
                HayEvento(cod, descri);
        }
        /// <summary>
        /// Inserts every line of the new voucher with its related rows. Any failure throws so that
        /// Grabar rolls back, and a background worker can cancel between lines.
        /// </summary>
        private bool GrabarDetalle()
        {
            DETMOVNOCONART det = new DETMOVNOCONART(EN);
            DETCONXNOCONXART dxn = null;
            string strError = String.Empty;
            if (Comunes.FuncionesComunes.ValidarDataTable(dtDet_))
            {
                int Orden = 1;
                // With MostrarOrden, the lines are saved in SC order, and ORDEN_ then numbers them
                // from 1.
                if (MostrarOrden)
                {
                    DtDet().DefaultView.Sort = ConstantesDB.SC;
                    dtDet_ = DtDet().DefaultView.ToTable();
                }
                int InternoUltimo = 0;
                foreach (DataRow dr in DtDet().Rows)
                {
                    if (EN.Worker != null && EN.Worker.CancellationPending)
                        throw new Exception(ConstantesGenerales.AbortadoPorUsuario);
                    // One entity object is reused for every line; SetProperty reloads it from the
                    // row before each insert.
                    det.SetProperty(dr);
                    decimal valor = NNDecimal(dr[ConstantesDB.PREUNIVALOR]);
                    if (!string.IsNullOrEmpty(ValoresAdicionalesTitulo) && valor != 0)
                        det.PREUNI_ = det.PREUNI_ - valor;
                    det.NUMINT_ = 0;
                    det.NUMERO_ = Cab.NUMINT_;
                    det.ORDEN_ = NNInt16(Orden);
                    // The unit price is converted to the base currency; the additional value was
                    // removed just before.
                    det.PREUNI_ = Math.Round(det.PREUNI_ * Cab.TASA_, 4);
                    det.CENCOS_ = NNInt16(CentroDeCostoGral == 0 ? det.CENCOS_ : CentroDeCostoGral);
                    det.ESHIJO_ = false;
                    if (det.NOIMPR_ == 0)
                        det.NOIMPR_ = NNInt16((SolapaHijos && NNBoolean(dr[ConstantesDB.SOLOLECTURA]) && NOImprimePadres) ? 1 : 0);
                    if (!det.Agregar(false, ref strError))
                    {
                        throw new Exception(ConstantesGenerales.NoSePudoAgregarElArticulo + det.CODART_ + ConstantesDB.prefijoNombreHasta + strError);
                    }

                    // A line copied from another line can change the state of its origin voucher.
                    // InternoUltimo skips the update when consecutive lines share the same origin.
                    if (det.CTRCOM_ != det.NUMINT_ && EstadoACambiar > 0)
                    {
                        int INTOld = EN.GetNumber(Queries.EstadoACambiar + det.CTRCOM_.ToString());
                        if (INTOld > 0 && InternoUltimo != INTOld)
                        {
                            EN.Execute(Queries.EstadoACambiarStock + EstadoACambiar.ToString() + Queries.EstadoACambiarStockWhere + INTOld.ToString());
                            InternoUltimo = INTOld;
                        }
                    }
                    if (EN.PH.Setear(ConstantesDB.PHDESCUENTOSXVENTAACTIVAR) && EN.PH.BOOLE1_)
                    {
                        // Guardo los Descuentos por venta
                        string strDtoCadena = NNString(dr[ConstantesDB.OBSERV_]);
                        if (!string.IsNullOrEmpty(strDtoCadena))
                        {
                            DTOS_X_NOCON DtosXRenglon = new DTOS_X_NOCON(EN);
                            string[] strDtoSplit = strDtoCadena.Split(ConstantesDB.concateno.ToCharArray());
                            foreach (string cadDtoStr in strDtoSplit)
                            {
                                DtosXRenglon.DESCUE_ = NNInt32(cadDtoStr);
                                DtosXRenglon.NOCONT_ = det.NUMINT_;
                                DtosXRenglon.ModificarAgregar();
                            }
                        }
                    }
                    // With CargaPrecioXBulto, the article's units per package are updated from the
                    // line's UJACA when they differ.
                    if (CargaPrecioXBulto)
                    {
                        StockHelper.Article.CODIGO_ = NNString(dr[ConstantesDB.CODART]);
                        if (StockHelper.Article.Validar() && StockHelper.Article.CANTID_ != NNDecimal(dr["UJACA"]))
                        {
                            StockHelper.Article.CANTID_ = NNDecimal(dr["UJACA"]);
                            StockHelper.Article.Modificar();
                        }
                    }
                    // Links the line to an accounting detail when both the entry (FICHETO) and the
                    // line number (DESCUEN) are positive.
                    if (NNInt32(dr[ConstantesDB.FICHETO]) > 0 && NNInt16(dr[ConstantesDB.DESCUEN]) > 0)
                    {
                        if (dxn == null)
                        {
                            dxn = new DETCONXNOCONXART(EN);
                        }
                        dxn.ASIENT_ = NNInt32(dr[ConstantesDB.FICHETO]);
                        dxn.REGLON_ = NNInt16(dr[ConstantesDB.DESCUEN]);
                        dxn.NUMINT_ = det.NUMINT_;
                        dxn.ORICON_ = 0;
                        if (!dxn.Agregar())
                        {
                            throw new Exception("Error al insertar la relación DetMovnocon-DetallesContable");
                        }

                    }
                    if (ConNrosSerie && NNInt16(dr["CONSER"]) == 1)
                    {
                        MOVSERIALESNOCON ser = new MOVSERIALESNOCON(EN);
                        // A chosen serial id adds one serial row. Afterwards the physical stock of
                        // that serial must be 0 or 1, otherwise the save aborts.
                        if (NNInt32(dr["PRENOESTALIZA"]) != 0) // Es numint de serial
                        {
                            ser.NOCONT_ = det.NUMINT_;
                            ser.NROSER_ = NNInt32(dr["PRENOESTALIZA"]);
                            ser.CANTID_ = 1;
                            if (!ser.Agregar())
                            {
                                throw new Exception("Error al Agregar el serial Nro:" + NNString(dr["PRENOESTALIZA"]) + " del artículo " + det.CODART_);
                            }
                            int FsiSerial = (int)StockHelper.ObtenerStockFisicoPorSerial(ser.NROSER_);
                            if (FsiSerial < 0 || FsiSerial > 1)
                            {
                                throw new Exception("Error ajustar stock fisico serial:" + FsiSerial.ToString());
                            }
                        }
                        else if (AfectaStock && NNInt32(dr["CTRCOMBO"]) != 0 && det.CANTID_ != 0)//Es grabado desde un comprobante
                        {
                            // A line copied from another one copies the origin's serials. Their
                            // count must equal the line quantity; for example, 3 serials with a
                            // quantity of 2 abort the save.
                            ser.dt = StockHelper.ConsultarIDSerialesPorLineaNoCon(NNInt32(dr["CTRCOMBO"]));
                            if (ser.dt.Rows.Count > 0)
                            {
                                if (ser.dt.Rows.Count != det.CANTID_)
                                {
                                    throw new Exception("No se puede superar la cantidad de seriales que detalla la operación original");
                                }
                                else
                                {
                                    foreach (DataRow drs in ser.dt.Rows)
                                    {
                                        ser.NOCONT_ = det.NUMINT_;
                                        ser.NROSER_ = NNInt32(drs["NROSER_"]);
                                        ser.CANTID_ = 1;
                                        if (!ser.Agregar())
                                        {
                                            throw new Exception("Error al Multiplicar el serial Nro:" + NNString(drs["NROSER_"]) + " del artículo " + det.CODART_);
                                        }
                                        int FsiSerialDesdeComprobante = (int)StockHelper.ObtenerStockFisicoPorSerial(ser.NROSER_);
                                        if (FsiSerialDesdeComprobante < 0 || FsiSerialDesdeComprobante > 1)
                                        {
                                            throw new Exception("Error ajustar stock fisico serial:" + FsiSerialDesdeComprobante.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // For sales lines with the cost-update check on, the article cost is updated.
                    // A failure is logged and does not stop the save.
                    if (MuestraCheckActCosto && NNBoolean(dr["DOSPU30R"]) && Tipo == Comunes.FuncionesComunes.ETipo.tcVentas)
                    {
                        if (!StockHelper.ActualizarPrecioCosto(dr, Cab.MONEDA_, Cab.FECHA_, ref strError))
                        {
                            EN.GrabarLog(UseCase, strError, 0, string.Empty);
                        }
                    }
                    // Grabo si tiene composicion
                    if (SolapaHijos && NNBoolean(dr[ConstantesDB.SOLOLECTURA]))
                    {
                        // The DataTableCollection indexer returns null for a missing name, so a
                        // parent without a COM_ table saves no children.
                        if (DsComposiciones.Tables["COM_" + det.NUMPAD_] != null)
                        {
                            foreach (DataRow rHijo in DsComposiciones.Tables["COM_" + det.NUMPAD_].Rows)
                            {
                                // Each child reuses the parent's saved values, with its id and
                                // origin link cleared and its article, price, weight and quantity
                                // overwritten.
                                det.NUMINT_ = 0;
                                det.CTRCOM_ = 0;
                                AsignarHijoComposicion(det, rHijo);
                                if (!det.Agregar(false, ref strError))
                                {
                                    throw new Exception("No se pudo agregar el Hijo compuesto " + det.CODART_ + " - " + strError);
                                }
                            } // Fin For Hijos
                        } //Fin IF
                    }// Fin Composicion si hay y se mostraban
                    // Agrego los valores adicionales
                    StockHelper.Article.CODIGO_ = NNString(dr[ConstantesDB.CODART]);
                    // An additional value is saved as a separate line with that value as price,
                    // the article's cost and description, and the print flag from INTERNO_OSADO.
                    if (!string.IsNullOrEmpty(ValoresAdicionalesTitulo) && valor != 0 && StockHelper.Article.Validar())
                    {
                        det.SetProperty(dr);
                        det.NUMINT_ = 0;
                        det.NUMERO_ = Cab.NUMINT_;
                        det.PREUNI_ = valor;
                        det.PREUNI_ = Math.Round(det.PREUNI_ * Cab.TASA_, 4);
                        det.COMISI_ = 0;
                        det.COSREP_ = StockHelper.Article.COSREP_;
                        det.CODART_ = StockHelper.Article.CODIGO_;
                        det.DESCRI_ = StockHelper.Article.DESCRI_;
                        det.NOIMPR_ = NNInt16(dr["INTERNO_OSADO"]);
                        det.VALADI_ = decimal.Zero;

                        det.CTRCOM_ = 0;
                        if (!det.Agregar(false, ref strError))
                        {
                            throw new Exception("No se pudo agregar el Valor Adicional " + strError);
                        }
                    }
                    Orden += 1;
                } //Fin for det
            }//Fin IF
            return true;
        }
        /// <summary>
        /// Marks the entity as a composition child and hides it from printing when NOImprimeHijos
        /// is set. Purchases take the price from KILOS and sales from PRECIOFIJO. The quantity
        /// comes from COLOCOCAN and changes sign with SignoHijosOpuesto.
        /// </summary>
        private void AsignarHijoComposicion(DETMOVNOCONART det, DataRow rH)
        {
            det.ESHIJO_ = true;
            det.NOIMPR_ = NNInt16(NOImprimeHijos ? 1 : 0);
            det.CODART_ = NNString(rH[ConstantesDB.DESCRI]);
            det.DESCRI_ = NNString(rH[ConstantesDB.DESCRIAUX]);
            det.PESO_ = NNDecimal(rH[ConstantesDB.VALADI]);
            det.PREUNI_ = EsCompras ? NNDecimal(rH[ConstantesDB.KILOS]) : NNDecimal(rH["PRECIOFIJO"]);
            det.CANTID_ = NNDecimal(rH["COLOCOCAN"]);
            if (SignoHijosOpuesto) det.CANTID_ *= -1;
        }
        /// <summary>
        /// Makes the stored children of one parent line match a composition table, matched by
        /// trimmed article code.
        /// </summary>
        private void RegrabarHijosComposicion(DataRow drDet, DataTable comp, short cencos, ref string strErr)
        {
            int idPad = NNInt32(drDet[ConstantesDB.NUMPAD]);
            // A line without NUMPAD has no children to reconcile.
            if (idPad == 0) return;
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMINT, Cab.NUMINT_);
            EN.DB.AddParameter<int>(ConstantesDB.Columna_NUMPAD, idPad);
            List<DataRow> drHList = EN.Query(Queries.DetMovnoconCantiPadreSegunNumpad).Rows.Cast<DataRow>().ToList();
            // Missing children are inserted, and matching ones are updated with their stored id
            // and link and taken off the list. For example, stored A and B against composition B
            // and C update B, insert C and delete A. A null table deletes every stored child.
            if (comp != null)
            {
                foreach (DataRow rHijo in comp.Rows)
                {
                    DETMOVNOCONART hijo = new DETMOVNOCONART(EN);
                    hijo.SetProperty(drDet);
                    hijo.NUMERO_ = Cab.NUMINT_;
                    hijo.CENCOS_ = cencos;
                    AsignarHijoComposicion(hijo, rHijo);
                    DataRow drHijo = drHList.FirstOrDefault(g => NNString(g[ConstantesDB.CODART]).Trim() == hijo.CODART_.Trim());
                    if (drHijo == null)
                    {
                        hijo.NUMINT_ = 0;
                        hijo.CTRCOM_ = 0;
                        if (!hijo.Agregar(false, ref strErr))
                        {
                            throw new Exception("No se pudo agregar el Hijo compuesto " + hijo.CODART_ + " - " + strErr);
                        }
                    }
                    else
                    {
                        drHList.Remove(drHijo);
                        hijo.NUMINT_ = NNInt32(drHijo[ConstantesDB.NUMINT]);
                        hijo.CTRCOM_ = NNInt32(drHijo[ConstantesDB.CTRCOM]);
                        if (!hijo.Modificar(ConstantesSQL.SeaVacioWhere, ref strErr))
                        {
                            throw new Exception("No se pudo Modificar el Hijo compuesto " + hijo.CODART_ + " - " + strErr);
                        }
                    }
                }
            }
            // Los hijos que no pertenezcan, los borro
            foreach (DataRow dr in drHList)
            {
                if (!new DETMOVNOCONART(EN) { NUMINT_ = NNInt32(dr[ConstantesDB.NUMINT]) }.Eliminar(ConstantesSQL.SeaVacioWhere, false, ref strErr))
                {
                    throw new Exception("No se pudo Eliminar el Hijo compuesto " + NNString(dr[ConstantesDB.CODART]) + " - " + strErr);
                }
            }
        }
        // Pasa a historico las cantidades de las lineas de origen de los renglones que quedaron con cantidad 0
        private void PasarLineasEnCeroAHistorico()
        {
            // Moves to history the origin lines of zero-quantity lines. The quantity of each
            // origin line in CONOCO moves from CANTID_ to CANHIS_; for example, 10 with CONOCO 4
            // becomes CANTID_ 6 and CANHIS_ +4.
            HashSet<int> lineasOrigen = new HashSet<int>();
            foreach (DataRow dr in DtDet().Rows)
            {
                if (dr.RowState == System.Data.DataRowState.Deleted) continue;
                if (NNDecimal(dr[ConstantesDB.CANTI]) != 0) continue;
                int comproAux = NNInt32(dr[ConstantesDB.COMPRO]);
                // Only lines whose COMPRO points to another line count as copied from an origin.
                if (comproAux != 0 && comproAux != NNInt32(dr[ConstantesDB.NUMINT]))
                {
                    lineasOrigen.Add(comproAux);
                }
            }
            if (lineasOrigen.Count == 0) return;

            // The queries are compiled with SqlKata and run through Dapper on the open connection
            // inside the current transaction.
            FirebirdCompiler compilador = new FirebirdCompiler();
            var q = new SqlKata.Query("DETMOVNOCONTABLES", null).Select("NUMINT").WhereIn("NUMINT", lineasOrigen).Distinct();
            var resultado = compilador.Compile(q);
            var padres = EN.DB.connection.Query<int>(resultado.Sql, resultado.NamedBindings, transaction: EN.DB.command.Transaction).ToList();

            // DescomprometeStock chooses which column the origin query tests: CANTI when it is on,
            // CANACT otherwise.
            string ctrcanCambiaUsar = DescomprometeStock ? "CANTI" : "CANACT";
            DETMOVNOCONART det = new DETMOVNOCONART(EN);
            foreach (int padreAux in padres)
            {
                var qDetPadres = new SqlKata.Query().FromRaw(string.Format("DETMOVNOCONTABLES WITH (index(DETMOVNOCONTABLES_CTRCOM)) WHERE CTRCOM = {0} AND {1}", padreAux, ctrcanCambiaUsar)).Select("NUMINT", "CONOCO").Where("CONOCO", "!=", 0);
                var resu = compilador.Compile(qDetPadres);
                // Only rows whose id is among the collected origin lines are moved. The amount is
                // added to history, so running twice would move it twice.
                foreach ((int Numint, decimal CONOCO) detPadres in EN.DB.connection.Query<(int Numint, decimal CONOCO)>(resu.Sql, resu.NamedBindings, transaction: EN.DB.command.Transaction).ToList().Where(s => lineasOrigen.Contains(s.Numint)))
                {
                    det.NUMINT_ = detPadres.Numint;
                    if (det.Validar())
                    {
                        det.CANHIS_ += detPadres.CONOCO;
                        det.CANTID_ -= detPadres.CONOCO;
                        det.Modificar();
                    }
                }
            }
        }
        // Cambia a pedidos historicos
        private void PasarPedidosAHistoricos(int idRemito)
        {
            // Finds the distinct origin vouchers of the given voucher's lines, excluding lines
            // whose origin is their own voucher.
            var Q = new SqlKata.Query("MOVNOCONTABLES", null).Select("COMPORIGEN").Join("DETMOVNOCONTABLES", "COMPORIGEN", "NUMINT", "DETMOVNOCONTABLES.NUMERO", "MOVNOCONTABLES.NUMINT").Where("DETMOVNOCONTABLES.NUMINT", idRemito).WhereRaw("DETMOVNOCONTABLES.COMPORIGEN != MOVNOCONTABLES.NUMINT").Distinct();
            FirebirdCompiler pv = new FirebirdCompiler();
            SqlKata.SqlResult ress = pv.Compile(Q);
            var IDPedido = EN.DB.connection.Query<int>(ress.Sql, ress.NamedBindings, transaction: EN.DB.command.Transaction).ToList();
            if (IDPedido != null && IDPedido.Count > 0)
            {
                foreach (var id in IDPedido)
                {
                    var QID = new SqlKata.Query().FromRaw(string.Format("DETMOVNOCONTABLES WITH (index (DETMOVNOCONTABLES_NUMERO)) WHERE  NUMERO = {0} and", id)).Select("NUMINT", "KILOS", "CONOCO").Where("CONOCO", "!=", 0);
                    SqlKata.SqlResult res = pv.Compile(QID);
                    var lds = EN.DB.connection.Query<(int Numint, decimal KILOS, decimal CONOCO)>(res.Sql, res.NamedBindings, transaction: EN.DB.command.Transaction).ToList();
                    DETMOVNOCONART det = new DETMOVNOCONART(EN);
                    foreach (var tup in lds)
                    {
                        det.NUMINT_ = tup.Numint;
                        if (det.Validar())
                        {
                            //Dejo el registro con las sumas correctas
                            det.CANHIS_ = tup.CONOCO; //Sumo al pedido.
                            // Unlike the zero-line pass, this assigns rather than adds: CANHIS_
                            // becomes CONOCO and CANTID_ becomes KILOS minus CONOCO. For example,
                            // KILOS 10 and CONOCO 4 give 6 and 4.
                            det.CANTID_ = tup.KILOS - tup.CONOCO; // RESTO AL PEDIDO
                            det.Modificar();
                        }
                    }
                }
            }
        }
        private void AceptarRemitosCarnicos()
        {
            // Confirms reception of the chosen delivery notes with the remote service. A refused
            // confirmation throws and rolls back Grabar; nothing runs without chosen rows.
            if (DtRemCar != null && DtRemCar.Rows.Count > 0)
            {
                var CA = CAEHelper;
                CA.CNoC = this;
                CA.HayAviso -= new ICAE.HayAvisoEventHandler(HayErrorFiscal);
                CA.HayAviso += new ICAE.HayAvisoEventHandler(HayErrorFiscal);
                CA.HayError -= new ICAE.HayErrorEventHandler(HayErrorFiscal);
                CA.HayError += new ICAE.HayErrorEventHandler(HayErrorFiscal);
                if (Debugger.IsAttached)
                {
                    CA.Modo = ModosCAE.Testing;
                    CA.ConDebug = true;
                }
                else
                {
                    CA.Modo = ModosCAE.Produccion;
                }
                CA.Servicio = ServiciosCAE.wsremcarne;
                CA.OtroCUIT = GetotroCUIT();
                // Per IDADN, three counters track all rows, rows chosen for this voucher and rows
                // already signed.
                Dictionary<long, int> SectorMatSec = new Dictionary<long, int>();
                Dictionary<long, int> SectorMatSecAcep = new Dictionary<long, int>();
                Dictionary<long, int> SectorMatSecConf = new Dictionary<long, int>();
                foreach (DataRow dr in DtRemCar.Rows)
                {
                    long num = NNInt64(dr["IDADN"]);
                    bool EsMio = NNBoolean(dr["ELIGE"]);
                    bool MioConf = NNBoolean(dr["firmado"]);
                    if (!SectorMatSec.ContainsKey(num))
                    {
                        SectorMatSec.Add(num, 0);
                    }
                    SectorMatSec[num] += 1; //Contador de comprobantes con el mismo identificador
                    #region "Dejo el contador de los comprobantes mios"
                    if (!SectorMatSecAcep.ContainsKey(num))
                    {
                        SectorMatSecAcep.Add(num, 0);
                    }
                    if (EsMio)
                    {
                        SectorMatSecAcep[num] += 1;
                    }
                    #endregion
                    #region "Dejo el contador de los comprobantes ya firmados"
                    if (!SectorMatSecConf.ContainsKey(num))
                    {
                        SectorMatSecConf.Add(num, 0);
                    }
                    if (MioConf)
                    {
                        SectorMatSecConf[num] += 1;
                    }
                    #endregion
                }
                string RespuestaWeb = ConstantesDB.SeaVacioWhere;
                bool ConvenioFirmado = false;
                foreach (long cod in SectorMatSec.Keys)
                {
                    // All rows of an IDADN chosen registers reception with code "199". Otherwise,
                    // if all of them were signed, it registers with "150". For example, 3 rows
                    // with 2 chosen and 1 signed register nothing.
                    if (SectorMatSec[cod] == SectorMatSecAcep[cod])//Si Todos son mios , se puede confirmar
                    {
                        RespuestaWeb = CA.WSREMCARNE_RegistrarRecepcion(cod, "199", ref ConvenioFirmado);
                        if (!ConvenioFirmado)
                        {
                            throw new Exception("Error al Aceptar remitos Carnicos " + RespuestaWeb);
                        }
                    }
                    else if (SectorMatSec[cod] == SectorMatSecConf[cod]) //Si todos los comprobantes ya estaban firmados, confirmado parcial
                    {
                        RespuestaWeb = CA.WSREMCARNE_RegistrarRecepcion(cod, "150", ref ConvenioFirmado);
                        if (!ConvenioFirmado)
                        {
                            throw new Exception("Error al Aceptar remitos Carnicos " + RespuestaWeb);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the pending orders from the remote service as a JSON array, or returns null after
        /// logging an error.
        /// </summary>
        private async Task<JArray> GetJsonPedidosTorrilinAsync(SylaVel.ModelObjects.ConfigImport config, string pathArchLog, string tarea, string appPathImport)
        {
            JArray Retorno = null;
            Comunes.APIToken MiToken = new Comunes.APIToken();
            String responseString = String.Empty;
            try
            {
                using (var cli = new System.Net.Http.HttpClient())
                {
                    //Busco Antiguedad Token
                    String ArchToken = appPathImport + "Token.txt";
                    // A token stored in Token.txt is reused while it is less than 24 hours old;
                    // otherwise a new one is requested and saved with the current time.
                    if (System.IO.File.Exists(ArchToken))
                    {
                        responseString = System.IO.File.ReadAllText(ArchToken);
                        JObject o = JObject.Parse(responseString);
                        DateTime Fecha = (DateTime)o["Fecha"];
                        TimeSpan ts = DateTime.Now - Fecha;
                        if (ts.TotalHours < 24)
                        {
                            MiToken.Token = o["Token"].ToString();
                        }
                    }
                    if (String.IsNullOrEmpty(MiToken.Token))
                    {
                        var httpContent = new StringContent(config.Usuario, Encoding.UTF8, "application/json");
                        // The request body is config.Usuario sent as JSON, and the token is read
                        // from access_token in the response.
                        HttpResponseMessage response = await cli.PostAsync(config.UrlService + "token", httpContent);
                        if (response.IsSuccessStatusCode)
                        {
                            responseString = await response.Content.ReadAsStringAsync();
                            JObject jo = JObject.Parse(responseString);
                            MiToken.Token = jo["access_token"].ToString();
                            MiToken.Fecha = DateTime.Now;
                            System.IO.File.WriteAllText(ArchToken, JsonConvert.SerializeObject(MiToken));
                        }
                    }
                    if (!String.IsNullOrEmpty(MiToken.Token))
                    {
                        cli.DefaultRequestHeaders.Add("Authorization", MiToken.Token);
                        // The order list is requested with the token in the Authorization header
                        // and a token query parameter. Port -1 keeps the port out of the URL.
                        var builder = new UriBuilder(config.UrlService + "api/pedidoswebexterno") { Port = -1 };
                        NameValueCollection config2 = HttpUtility.ParseQueryString(builder.Query);
                        config2["token"] = "<API_TOKEN>";
                        builder.Query = config2.ToString();
                        string url = builder.ToString();
                        HttpResponseMessage response1 = await cli.GetAsync(url);
                        if (response1.IsSuccessStatusCode)
                        {
                            responseString = await response1.Content.ReadAsStringAsync();
                            Retorno = JArray.Parse(responseString);
                        }
                        else
                        {
                            responseString = await response1.Content.ReadAsStringAsync();
                            FuncionesComunes.WriteServiceLog(pathArchLog, tarea + " Error 20154" + responseString, false);
                            Retorno = null;
                        }
                    }
                    else
                    {
                        FuncionesComunes.WriteServiceLog(pathArchLog, tarea + " Error 20156", false);
                        Retorno = null;
                    }
                }
            }
            catch (Exception ex)
            {
                FuncionesComunes.WriteServiceLog(pathArchLog, tarea + " Error al validar los datos del token: " + ex.Message, false);
                Retorno = null;
            }
            return Retorno;
        }

        /// <summary>
        /// Posts the status update built by the import to the service and returns true on success.
        /// It uses the same token cache as the order query and logs errors.
        /// </summary>
        private async Task<bool> PostUpdatePedidoTorrilinAsync(string postEstado, SylaVel.ModelObjects.ConfigImport config, string pathArchLog, string tarea, string appPathImport)
        {
            bool Retorno = false;
            Comunes.APIToken MiToken = new Comunes.APIToken();
            String responseString = String.Empty;
            try
            {
                using (var cli = new System.Net.Http.HttpClient())
                {
                    //Busco Antiguedad Token
                    String ArchToken = appPathImport + "Token.txt";
                    if (System.IO.File.Exists(ArchToken))
                    {
                        responseString = System.IO.File.ReadAllText(ArchToken);
                        JObject o = JObject.Parse(responseString);
                        DateTime Fecha = (DateTime)o["Fecha"];
                        TimeSpan ts = DateTime.Now - Fecha;
                        if (ts.TotalHours < 24)
                        {
                            MiToken.Token = o["Token"].ToString();
                        }
                    }
                    if (String.IsNullOrEmpty(MiToken.Token))
                    {
                        var httpContent = new StringContent(config.Usuario, Encoding.UTF8, "application/json");
                        HttpResponseMessage response = await cli.PostAsync(config.UrlService + "token", httpContent);
                        if (response.IsSuccessStatusCode)
                        {
                            responseString = await response.Content.ReadAsStringAsync();
                            JObject jo = JObject.Parse(responseString);
                            MiToken.Token = jo["access_token"].ToString();
                            MiToken.Fecha = DateTime.Now;
                            System.IO.File.WriteAllText(ArchToken, JsonConvert.SerializeObject(MiToken));
                        }
                    }
                    if (!String.IsNullOrEmpty(MiToken.Token))
                    {
                        cli.DefaultRequestHeaders.Add("Authorization", MiToken.Token);
                        var content = new StringContent(postEstado, Encoding.UTF8, "application/json");
                        HttpResponseMessage response1 = await cli.PostAsync(config.UrlService + "api/actualizarPedidosWebB2BExterno", content);
                        if (response1.IsSuccessStatusCode)
                        {
                            responseString = await response1.Content.ReadAsStringAsync();
                            Retorno = true;
                        }
                        else
                        {
                            responseString = await response1.Content.ReadAsStringAsync();
                            FuncionesComunes.WriteServiceLog(pathArchLog, tarea + " Error 20157" + responseString, false);
                            Retorno = false;
                        }
                    }
                    else
                    {
                        FuncionesComunes.WriteServiceLog(pathArchLog, tarea + " Error 20156", false);
                        Retorno = false;
                    }
                }
            }
            catch (Exception ex)
            {
                FuncionesComunes.WriteServiceLog(pathArchLog, tarea + " Error al validar los datos del token en edicion estado: " + ex.Message, false);
                Retorno = false;
            }
            return Retorno;
        }

        /// <summary>
        /// Turns each pending order into a voucher and saves it, then reports it back as processed.
        /// It returns a text with success and error counts and the error details. A null order list
        /// makes the loop throw, and the outer catch returns the error text.
        /// </summary>
        public async Task<Object> ImportarPedidosAPITorrilinAsync(SylaVel.ModelObjects.ConfigImport config, SylaVel.ModelObjects.DatosMail datosMail, string pathArchLog, string tarea, string appPathImport)
        {
            string sErrores = ConstantesDB.SeaVacioWhere;
            try
            {
                // One voucher instance is reused for every order, so each pass resets the header
                // fields it relies on.
                var ComproNoCon = new BEComproNoCon(EN);
                bool ActualizaPrecios = true;
                int cantError = 0;
                int cantExito = 0;
                foreach (JToken o1 in await GetJsonPedidosTorrilinAsync(config, pathArchLog, tarea, appPathImport))
                {
                    ComproNoCon.Codigo = config.Compro;
                    ComproNoCon.PtoVta = config.Boca;
                    ComproNoCon.Letra = "X";
                    ComproNoCon.Cab.FECHA_ = DateTime.Today;
                    ComproNoCon.Cab.MONEDA_ = ComproNoCon.MonedaXDefecto;
                    ComproNoCon.LisPre.NUMERO_ = config.LisPre;
                    ComproNoCon.Cab.LISPRE_ = config.LisPre;
                    ComproNoCon.Cab.DEPOSI_ = config.Deposi;
                    // An account that fails validation leaves CTACTE_ at 0, which counts the order
                    // as an error and skips it.
                    ComproNoCon.NroCuenta = NNInt32(o1["cuenta"]);
                    if (ComproNoCon.Cab.CTACTE_ == 0)
                    {
                        cantError += 1;
                        sErrores += "<br/> 201 - La cuenta no es Válida " + NNInt32(o1["cuenta"]);
                    }
                    else
                    {
                        ComproNoCon.Cab.VENDED_ = ComproNoCon.Cuenta.VENDED_;
                        // The deposit comes from the default deposit or the configuration, unless
                        // the order header names one; the origin deposit follows it.
                        ComproNoCon.Cab.DEPOSI_ = NNInt16(ComproNoCon.DepositoXDef) == 0 ? config.Deposi : NNInt16(ComproNoCon.DepositoXDef);
                        if (o1["cabecera"]["deposito"] != null)
                            ComproNoCon.Cab.DEPOSI_ = NNInt16(o1["cabecera"]["deposito"]);

                        ComproNoCon.Cab.DEPORI_ = ComproNoCon.Cab.DEPOSI_;
                        ComproNoCon.GetProximoNro(0, 0, false);
                        // Transport data come from the account's NUMER1_ or NUMER2_ according to
                        // CampoDelTransporte.
                        if (ComproNoCon.ConTransportes && ComproNoCon.CampoDelTransporte != 0)
                        {
                            if (ComproNoCon.CampoDelTransporte == 1)
                                ComproNoCon.MovTran.NUMTRA_ = ComproNoCon.Cuenta.NUMER1_;
                            if (ComproNoCon.CampoDelTransporte == 2)
                                ComproNoCon.MovTran.NUMTRA_ = ComproNoCon.Cuenta.NUMER2_;
                            ComproNoCon.MovTran.NUMCHO_ = NNInt16(EN.DB.GetNumber("Select NUMCHO from " + ConstantesDB.ProveedorTransporte + ConstantesDB.Where + "NUMERO = " + ComproNoCon.MovTran.NUMTRA_));
                            ComproNoCon.MovTran.NUMVEH_ = NNInt16(EN.DB.GetNumber("Select NUMVEH from " + ConstantesDB.ProveedorTransporte + ConstantesDB.Where + "NUMERO = " + ComproNoCon.MovTran.NUMTRA_));
                        }

                        StringBuilder JSON = new StringBuilder();
                        JSON.Append(string.Format("\"cabecera\": {{\"idmovnocontable\": \"{0}\",", o1["idmovnocontable"]));
                        JSON.Append(string.Format("\"obsolmedornes\": \"{0}\"}}, ", o1["obsolmedornes"]));
                        // The observations store a JSON fragment with the order's idmovnocontable
                        // and obsolmedornes values.
                        ComproNoCon.Cab.OBSERV_ = JSON.ToString();
                        // The status-update JSON is built as text: one edicion entry with the
                        // voucher's code-number, status 3 and payment 3, then one entry per
                        // accepted item with a new GUID.
                        string postRespondeModif = "{ \"edicion\": [";
                        postRespondeModif = postRespondeModif + "{ \"idpedido\": \"" + ComproNoCon.Codigo + "-" + ComproNoCon.NroComMostrar + "\",";
                        postRespondeModif = postRespondeModif + "\"idmovnocontable\": \"" + NNString(o1["idmovnocontable"]) + "\",";
                        postRespondeModif += "  \"idstatus\": \"3\",  \"idpago\": \"3\" },";
                        ComproNoCon.DtDet(0).Rows.Clear();
                        // Items whose article does not validate are skipped without counting an
                        // error. Commas in quantity and price are replaced by dots before
                        // conversion.
                        foreach (JToken o2 in (JArray)o1["detalle"])
                        {
                            ComproNoCon.StockHelper.Article.CODIGO_ = NNString(o2["codArticulo"]);
                            if (ComproNoCon.StockHelper.Article.Validar())
                            {
                                ComproNoCon.AddArt(ComproNoCon.StockHelper.Article.CODIGO_, NNDecimal(o2["Cantidad"].ToString().Replace(",", ".")), NNDecimal(o2["Precio"].ToString().Replace(",", ".")), ComproNoCon.StockHelper.Article.IVA_, 0, string.Empty);
                                postRespondeModif = postRespondeModif + "{ \"idmovnocontableitem\": \"" + System.Guid.NewGuid().ToString() + "\",";
                                postRespondeModif = postRespondeModif + "\"idmovnocontable\": \"" + NNString(o2["idmovnocontable"]) + "\" },";
                            }
                        }
                        // Removes the trailing comma, closes the array and parses the text, which
                        // confirms the JSON is well formed before it is re-serialized with
                        // indentation.
                        postRespondeModif = postRespondeModif.Substring(0, postRespondeModif.Length - 1);
                        postRespondeModif += "]}";
                        JObject postEstado = JObject.Parse(postRespondeModif);
                        Newtonsoft.Json.Serialization.DefaultContractResolver contractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
                        {
                            NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false }
                        };
                        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                        {
                            ContractResolver = contractResolver,
                            Formatting = Formatting.Indented
                        };
                        postRespondeModif = JsonConvert.SerializeObject(postEstado, jsonSerializerSettings);
                        // ActualizaPrecios is set to true, so every line is repriced from the
                        // configured list and the totals are recalculated before saving.
                        if (ActualizaPrecios)
                        {
                            foreach (DataRow dete in ComproNoCon.DtDet().Rows)
                            {
                                ComproNoCon.SetArticulo(dete);
                                ComproNoCon.CalcSubTot(dete);
                            }
                            ComproNoCon.CalcTot();
                        }
                        string strError = NNString(ConstantesDB.SeaVacioWhere);
                        if (ComproNoCon.Grabar(ref strError) == 0)
                        {
                            cantError += 1;
                            sErrores += strError;
                        }
                        else
                        {
                            // When the service does not accept the status update, the saved
                            // voucher is annulled with today's date and counted as neither success
                            // nor error.
                            if (await PostUpdatePedidoTorrilinAsync(postRespondeModif, config, pathArchLog, tarea, appPathImport))
                            {
                                cantExito += 1;
                            }
                            else
                            {
                                ComproNoCon.Eliminar(ComproNoCon.Cab.NUMINT_, DateTime.Today, true);
                            }
                        }
                    }
                }
                if (config.Debug == 1)
                {
                    FuncionesComunes.WriteServiceLog(pathArchLog, tarea + string.Format("Exitosos: {0}</br>", cantExito) + string.Format("Con Errores: {0}</br>", cantError) + sErrores, false);
                }
                // The counts are separated with HTML line breaks and followed by the error
                // details, and the same text is logged when config.Debug is 1.
                return string.Format("Exitosos: {0}</br>", cantExito) + string.Format("Con Errores: {0}</br>", cantError) + sErrores;
            }
            catch (Exception ex)
            {
                FuncionesComunes.WriteServiceLog(pathArchLog, tarea + " Error al validar los datos del token en autorización 3.: " + ex.Message, false);
                return "Error al validar los datos del token en autorización:: " + ex.Message;
            }
        }


        //EVENTOS NO AUTOMATICOS

        private void SubscribeToEvents()
        {
            // Returns early if the handlers are already attached, so repeated calls add no second
            // subscription.
            if (EventsSubscribed)
                return;//Evito doble suscripcion
            EventsSubscribed = true;
            this.Reset += new ResetEventHandler(Reseteando);
            this.CambiaCodigo += new CambiaCodigoEventHandler(CambiarCodigo);
        }
    }
}
