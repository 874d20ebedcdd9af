/*
 * Holds one voucher type, chosen by Codigo, and answers questions about it. It keeps the voucher
 * record, its talonario, the letter link, the print style and the currency record, each built
 * lazily over the shared Entorno EN. Most flags come either from the voucher's COMPOR_ option text
 * through Compor or from a parameter row loaded by EN.PH.Setear, so they are only meaningful after
 * Codigo has been assigned and validated. Numbering runs through SetTalonario, which fixes the
 * talonario and its CREG_ generator, then GetProximoNro draws a number and VuelveNumerador steps
 * it back. Other methods run listings compiled by SqlKata's Firebird compiler, and wrap batch
 * annulments, voucher copies and deletions, and image links in EN.DB transactions.
 */
using System;
using System.Collections.Generic;
using Comunes;
using SqlKata;
using System.Data;
using BE_Queries;
using BE_Contabilidad;
using SylaVel;
using BE_Tesoreria;
using BE_Ventas;
using SqlKata.Compilers;
using BE_Stock;
using System.Linq;

namespace BE_Comprobantes
{
    /// <summary>
    /// Instances are stateful and single-voucher: PtoVta, Letra and Numero live partly inside the
    /// cached Tal and CxT records, so methods that change them (SetTalonario, GrabarAnulacionLote,
    /// GetLetraEmisora) also change what NroComMostrar, NroComGrabacion and the CAE checks report
    /// afterwards.
    /// </summary>
    public class BEComprobantes 
    {
        /// <summary>
        /// Backing records for the lazy properties below; all are created with EN on first read.
        /// Resetear clears Com_, Tal_, CxT_, Est_ and Mon_, while Uni_ and Dep_ survive it.
        /// </summary>
        private COMPROBANTES Com_;
        private TALONARIOS Tal_;
        private COMPROXTAL CxT_;
        private ESTILOIMPRESION Est_;
        private MONEDAS Mon_;
        private UNIDADES Uni_;
        private DEPOSITOS Dep_;
        /// <summary>
        /// CambiaCodigo is raised only from the Codigo setter, and only after the new code has
        /// validated.
        /// </summary>
        public delegate void CambiaCodigoEventHandler();
        public event CambiaCodigoEventHandler CambiaCodigo;
        /// <summary>
        /// Reset is raised as the last step of Resetear, after the cached records have been
        /// dropped.
        /// </summary>
        public delegate void ResetEventHandler();
        public event ResetEventHandler Reset;
        /// <summary>
        /// Cache for CtaXDifCambio; an empty value means the next read queries P_GENERAL again.
        /// </summary>
        private string CtaXDifCambio_;
        /// <summary>
        /// Cache for HayMonedas; once it becomes true it is never recomputed, while a false value
        /// is recomputed on every read.
        /// </summary>
        private bool HayMonedas_;
        /// <summary>
        /// Filled by GetTalonarios, including the added ULT_NUMERO column, and scanned by
        /// GetTalUser; it stays null until GetTalonarios runs.
        /// </summary>
        public DataTable dtTal;
        public SylaVel.Entorno EN;
        /// <summary>
        /// Only stores the environment; no database work happens until a property or method needs
        /// it.
        /// </summary>
        public BEComprobantes(SylaVel.Entorno valEN)
        {
            EN = valEN;
        }
        /// <summary>
        /// Reads the SOBREFAC parameter row and returns its trimmed TEXTO1_ only when the row
        /// exists and BOOLE1_ is on, otherwise an empty string. Each read calls Setear again, so
        /// the PH row is reloaded every time.
        /// </summary>
        public string CodArtSobreFac
        {
            get
            {
                string vRdo = "";
                if (EN.PH.Setear("SOBREFAC"))
                {
                    if (EN.PH.BOOLE1_)
                    {
                        vRdo = EN.PH.TEXTO1_.Trim();
                    }
                }
                return vRdo;
            }
        }

        /// <summary>
        /// Same SOBREFAC row and BOOLE1_ switch as CodArtSobreFac, but returns the trimmed TEXTO2_.
        /// </summary>
        public string CodArtGastosSobreFac
        {
            get
            {
                string vRdo = "";
                if (EN.PH.Setear("SOBREFAC"))
                {
                    if (EN.PH.BOOLE1_)
                    {
                        vRdo = EN.PH.TEXTO2_.Trim();
                    }
                }
                return vRdo;
            }
        }

        /// <summary>
        /// Percentage from the same SOBREFAC row's NUMER1_; it stays 0 when the row is missing or
        /// switched off, so callers cannot tell a zero percentage from a disabled feature.
        /// </summary>
        public decimal PorcenSobreFac
        {
            get
            {
                decimal vRdo = 0;
                if (EN.PH.Setear("SOBREFAC"))
                {
                    if (EN.PH.BOOLE1_)
                    {
                        vRdo = EN.PH.NUMER1_;
                    }
                }
                return vRdo;
            }
        }

        /// <summary>
        /// Voucher code stored in the SOBREFAC row's MEMO1_, trimmed; empty when the feature is
        /// off.
        /// </summary>
        public string CodCOMSobreFac
        {
            get
            {
                string vRdo = "";
                if (EN.PH.Setear("SOBREFAC"))
                {
                    if (EN.PH.BOOLE1_)
                    {
                        vRdo = EN.PH.MEMO1_.Trim();
                    }
                }
                return vRdo;
            }
        }


        /// <summary>
        /// GetProximoNro dereferences this helper when CheckAfip is requested on a talonario with
        /// CAE that is not CAEA, so it has to be assigned before that call.
        /// </summary>
        public ICAE CAEHelper { get; set; }        

        private SylaVel.Sistema Sis_;
        /// <summary>
        /// Created once with EN on first read; EsLiquidacion uses it to look up use cases.
        /// </summary>
        public SylaVel.Sistema Sis {
            get
            {
                if (Sis_ == null)
                {
                    Sis_ = new SylaVel.Sistema(EN);
                }
                return Sis_;
            }
        }

        /// <summary>
        /// Uses GetType(), so on an instance of a derived class it reports the version of the
        /// assembly that declares that derived class.
        /// </summary>
        public string MyVersion
        {
            get
            {
                return GetType().Assembly.GetName().Version.ToString();
            }
        }
        

        /// <summary>
        /// The Codigo setter writes CODIGO_ into this record and validates it, so every property
        /// that reads Com reflects the last successfully assigned code.
        /// </summary>
        public COMPROBANTES Com
        {
            get
            {
                if (Com_ == null)
                {
                    Com_ = new COMPROBANTES(EN);
                }
                return Com_;
            }
        }

        /// <summary>
        /// Holds the talonario chosen by SetTalonario; PtoVta reads and writes its BOCA_, and the
        /// CAE, fiscal and print flags read its other fields.
        /// </summary>
        public TALONARIOS Tal
        {
            get
            {
                if (Tal_ == null)
                {
                    Tal_ = new TALONARIOS(EN);
                }
                return Tal_;
            }
        }

        /// <summary>
        /// Links the voucher code to the talonario; Letra is stored in its LETRA_, and SetTalonario
        /// fills COMPRO_ and TALONA_ before validating it.
        /// </summary>
        public COMPROXTAL CxT
        {
            get
            {
                if (CxT_ == null)
                {
                    CxT_ = new COMPROXTAL(EN);
                }
                return CxT_;
            }
        }

        /// <summary>
        /// Print style record; SetTalonario and Reporte set NUMERO_ from Estilo and validate it.
        /// </summary>
        public ESTILOIMPRESION Est
        {
            get
            {
                if (Est_ == null)
                {
                    Est_ = new ESTILOIMPRESION(EN);
                }
                return Est_;
            }
        }

        public MONEDAS Mon
        {
            get
            {
                if (Mon_ == null)
                {
                    Mon_ = new MONEDAS(EN);
                }
                return Mon_;
            }
        }

        public string EsApartirDe { get; set;  }

        /// <summary>
        /// Walks the comma-style list in the MAYORLM1 row's TEXTO1_. ExtractValor takes one item
        /// off Lista per pass (it is passed by ref), so the loop ends when the list is consumed or
        /// a match is found. An item matches when its last three characters equal Codigo. For
        /// example, with Codigo "REM" the item "PEDREM" matches. Unlike HayReglaCon, items are not
        /// trimmed or upper-cased here.
        /// </summary>
        public bool HayReglasAVerificar
        {
            get
            {
                var Rdo = false;
                if (EN.PH.Setear("MAYORLM1"))
                {
                    var Lista = EN.PH.TEXTO1_;
                    while (!string.IsNullOrEmpty(Lista))
                    {
                        if (FuncionesComunes.Right(FuncionesComunes.ExtractValor(ref Lista), 3) == Codigo)
                        {
                            Rdo = true;
                            break;
                        }
                    }
                }
                return Rdo;
            }
        }

        /// <summary>
        /// True when some MAYORLM1 item starts with this voucher's code and ends with Destino; for
        /// example, item "PEDREM" with Codigo "PED" and Destino "REM". Items are trimmed and
        /// upper-cased before the test but Codigo and Destino are compared as given, so lower-case
        /// arguments never match.
        /// </summary>
        public bool HayReglaCon(string Destino)
        {
            var Rdo = false;
            if (EN.PH.Setear("MAYORLM1"))
            {
                var Lista = EN.PH.TEXTO1_;
                while (!string.IsNullOrEmpty(Lista))
                {
                    string Val = FuncionesComunes.ExtractValor(ref Lista).Trim().ToUpper();
                    if (FuncionesComunes.Right(Val, 3) == Destino)
                    {
                        if (FuncionesComunes.Left(Val, 3) == Codigo)
                        {
                            Rdo = true;
                            break;
                        }
                    }
                }
            }
            return Rdo;
        }

        /// <summary>
        /// Collects the last three characters of every MAYORLM1 item that starts with Codigo.
        /// Repeated items give repeated entries, and a missing parameter row gives an empty list
        /// rather than null.
        /// </summary>
        public List<string> GetReglasCon()
        {
            var Rdo = new List<string>();
            if (EN.PH.Setear("MAYORLM1"))
            {
                var Lista = EN.PH.TEXTO1_;
                while (!string.IsNullOrEmpty(Lista))
                {
                    string Val = FuncionesComunes.ExtractValor(ref Lista).Trim().ToUpper();
                    if (FuncionesComunes.Left(Val, 3) == Codigo)
                    {
                        Rdo.Add(FuncionesComunes.Right(Val, 3));
                    }
                }
            }
            return Rdo;
        }

        /// <summary>
        /// Display form: letter, space, point of sale and number, each padded with the
        /// FormatosDatos formats. The letter is used untrimmed here, unlike NroComGrabacion.
        /// </summary>
        public string NroComMostrar
        {
            get
            {
                return Letra + " " + PtoVta.ToString(FormatosDatos.PtoVta) + " " + Numero.ToString(FormatosDatos.NumeroComprobante);
            }
        }

        /// <summary>
        /// Storage form with no separators and the letter last, trimmed and upper-cased.
        /// GrabarAnulacionLote writes it into NROCOM_, so it must be read after PtoVta, Numero and
        /// Letra are set for the record.
        /// </summary>
        public  string NroComGrabacion {            
            get {
                return PtoVta.ToString(FormatosDatos.PtoVta) + Numero.ToString(FormatosDatos.NumeroComprobante) + Letra.Trim().ToUpper();
            }            
        }

        /// <summary>
        /// These four tests compare TABLA_ exactly; any other value, or different casing or
        /// padding, leaves all four false.
        /// </summary>
        public bool EsContable { get { return Com.TABLA_ == "CONTABLE"; } }
        public bool EsNOContable { get { return Com.TABLA_ == "NOCONTABLE"; } }
        public bool EsDeStock { get { return Com.TABLA_ == "STOCK"; } }
        public bool EsCancelatorio { get { return Com.TABLA_ == "VALORES"; } }        
        /// <summary>
        /// The text always contains "CONTABLE" whatever TABLA_ holds; only the budget marker
        /// depends on the record.
        /// </summary>
        public string DescriCorta { get {                
                return Codigo + " " + Com.LABEL_.Trim() + " (CONTABLE " + (EsPresupuesto ? "* PRESUPUESTO *" : "");
            }
        }
        /// <summary>
        /// Appends one phrase per true flag. Tipo is a single value, so at most one of the type
        /// phrases is added. For a non-accounting sales voucher the result reads "COD Descri (NO
        /// DE VENTAS) de usuario '...' en empresa '...", with two spaces because "NO " is followed
        /// by " DE VENTAS".
        /// </summary>
        public string DescriLarga { get {
                string vRdo = Codigo + " " + Com.DESCRI_.Trim() + " (";                
                if (EsNOContable) { vRdo = vRdo + "NO "; }

                if (EsContable) {
                    if (EsPresupuesto) {
                        vRdo = vRdo + "* PRESUPUESTO *";
                    } else {
                        vRdo = vRdo + "CONTABLE" ;
                    }
                }

                if (EsStock) {
                    vRdo = vRdo + " AFECTA STOCK" ;
                }

                if (EsInterno) {
                    vRdo = vRdo + " ES INTERNO";
                }

                if (EsVentas) {
                    vRdo = vRdo + " DE VENTAS";
                }

                if (EsCompras) {
                    vRdo = vRdo + " DE COMPRAS";
                }

                if (EsCobros) {
                    vRdo = vRdo + " COBRO";
                }

                if (EsPagos) {
                    vRdo = vRdo + " PAGO";
                }
                vRdo = vRdo + ") de usuario '" + EN.Usuario.NOMBRE_ + "' en empresa '" + EN.Empresa.NOMBRE_;
                return vRdo;
            }
        }

        public bool EsGenerado { get {
                // TIPNUM_ 2 marks vouchers whose number comes from a CREG_ generator;
                // GetProximoNro and VuelveNumerador do nothing for any other value.
                return Com.TIPNUM_ == 2;
            }
        }

        public bool EsPresupuesto { get {
                return Com.PRESUP_ == 1;
            }
        }

        /// <summary>
        /// False without a talonario. Only generated sales or purchase vouchers consult the
        /// talonario's CONCAE_ flag. This relies on Tal holding the talonario that IdTalona names,
        /// which SetTalonario keeps in step.
        /// </summary>
        public bool TieneCAE { get {
                if (IdTalona == 0) {
                    return false;
                }
                if (EsGenerado) {
                    if (EsVentas || EsCompras) {                        
                        return (Tal.CONCAE_);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same gate as TieneCAE but reads ESCAEA_. GetProximoNro skips the CAE number check when
        /// this is true, and VuelveNumerador allows the step back.
        /// </summary>
        public bool LlevaCAEA { get
            {
                if (IdTalona == 0)
                {
                    return false;
                }
                if (EsGenerado)
                {
                    if (EsVentas || EsCompras)
                    {
                        return (Tal.ESCAEA_);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Sales vouchers on a talonario whose TIPIMP_ is 1; GetTalonariosFiscales lists exactly
        /// those talonarios.
        /// </summary>
        public bool EsFiscal { get {
                if (IdTalona == 0) {
                    return false;
                }
                return (EsVentas && (Tal.TIPIMP_ == 1));
            }
        }

        /// <summary>
        /// The mail flags all read the ENVIARMAIL row: BOOLE1_ here, BOOLE2_ for not asking, and
        /// NUMER1_ or NUMER2_ equal to 1 for the seller copies. A missing row makes them all false.
        /// </summary>
        public bool SeEnviaMail { get {
                return (EN.PH.Setear("ENVIARMAIL") && EN.PH.BOOLE1_);
            }
        }

        public bool SeSubePDF
        {
            get
            {
                return (EN.PH.Setear("SUBIRPDF") && EN.PH.BOOLE1_);
            }
        }

        public bool NoPreguntaSiEnviaMail {
            get {
                return (EN.PH.Setear("ENVIARMAIL") && EN.PH.BOOLE2_);
            }
        }

        public bool EnviarCopiaAlVendedor { get {
                return (EN.PH.Setear("ENVIARMAIL") && EN.PH.NUMER1_ == 1);
            }
        }

        public bool EnviarSoloCopiaAlVendedor
        {
            get
            {
                return (EN.PH.Setear("ENVIARMAIL") && EN.PH.NUMER2_ == 1);
            }
        }

        /// <summary>
        /// Printing follows the talonario flag, or, for manually numbered vouchers, any non-zero
        /// Estilo. With a manual voucher whose own ESTILO_ is 5, it prints even if the talonario
        /// has IMPRIM_ off.
        /// </summary>
        public bool SeImprime { get {
                return (Tal.IMPRIM_ || (!EsGenerado && Estilo != 0));
            }
        }
        /// <summary>
        /// Same rule as SeImprime, but uses the talonario's PREGUN_ flag.
        /// </summary>
        public bool PreguntaSiImprime { get {
                return (Tal.PREGUN_ || (!EsGenerado && Estilo != 0));                
            }
        }
        public bool ConVistaPrevia { get {
                return (Tal.VISPRE_);
            }
        }

        public FuncionesComunes.ETipo Tipo {
            get {
                // Casts the stored TIPO_ straight to the enum; the Es* type properties below
                // compare against it, so an unknown value makes them all false.
                return (FuncionesComunes.ETipo) Com.TIPO_;
            }
        }

        public bool EsVentas {
            get {
                return Tipo == FuncionesComunes.ETipo.tcVentas;                
            }
        }

        public bool EsCompras {
            get {
                return Tipo == FuncionesComunes.ETipo.tcCompras;
            }
        }

        public bool EsLiquidacion {
            get {
                // A liquidation is a purchase accounting voucher that has a use case named "GR_"
                // plus its code under COMPRAS or VENTAS. For example, for Codigo "LIQ" it looks up
                // "GR_LIQ". Each read queries through Sis.
                if (EsCompras && EsContable) {
                    if (!string.IsNullOrEmpty(Sis.GetUseCase("COMPRAS", "GR_" + Codigo))) {
                        return true;
                    }
                    if (!string.IsNullOrEmpty(Sis.GetUseCase("VENTAS", "GR_" + Codigo))) {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool EsCobros {
            get {
                return Tipo == FuncionesComunes.ETipo.tcCobros;
            }
        }

        public bool EsPagos {
            get {
                return Tipo == FuncionesComunes.ETipo.tcPagos;
            }
        }

        public bool EsStock
        {
            get
            {
                return Tipo == FuncionesComunes.ETipo.tcStock;
            }
        }

        public bool EsInterno {
            get
            {
                return Tipo == FuncionesComunes.ETipo.tcInternos;
            }
        }

        public bool EsRetCobro
        {
            get
            {
                return Tipo == FuncionesComunes.ETipo.tcRetencionesCobros;
            }
        }

        public bool EsRetPago
        {
            get
            {
                return Tipo == FuncionesComunes.ETipo.tcRetencionesPagos;
            }
        }

        
        public bool AfectaStock
        {
            get
            {
                return Com.AFESTK_;
            }
        }

        public bool ComprometeStock
        {
            get
            {
                // CPRSTK_ and DESCPR_ go through NNBoolean, so a null column reads as false.
                return FuncionesComunes.NNBoolean(Com.CPRSTK_);
            }
        }

        public bool DescomprometeStock
        {
            get
            {
                return FuncionesComunes.NNBoolean(Com.DESCPR_);
            }
        }

        public bool EsSinDetalle
        {
            get
            {
                // DETALL_ selects the line mode: 3, 1 and 4 are tested here; any other value
                // leaves all three properties false.
                return Com.DETALL_ == 3;
            }
        }

        public bool EsConDetalle
        {
            get
            {
                return Com.DETALL_ == 1;
            }
        }

        public bool EsDeCargaComprobantes
        {
            get
            {
                return Com.DETALL_ == 4;
            }
        }

        
        public short Estilo
        {
            get
            {
                // Generated vouchers always print with the talonario style. Others use their own
                // ESTILO_ unless it is -1 or 0. For example, ESTILO_ 7 on a manual voucher gives
                // 7, while ESTILO_ 0 falls back to Tal.ESTILO_.
                if (EsGenerado || Com.ESTILO_ == -1 || Com.ESTILO_ == 0)
                {
                    return Tal.ESTILO_;
                }
                else
                {
                    return Com.ESTILO_;
                }
            }
        }

        public IFiscal DriverFiscal { get; set; }

        public string Reporte
        {
            get
            {
                // Reloads Est only when the style is positive and differs from the one already
                // loaded. With Estilo 0 or negative it returns the RPTXML_ of whatever style Est
                // last held.
                if (Estilo > 0 && Est.NUMERO_ != Estilo)
                {
                    Est.NUMERO_ = Estilo;
                    Est.Validar();
                }
                return Est.RPTXML_;
            }
        }

        public bool LlevaPercepciones
        {
            get
            {
                return Com.PERCEP_ != 0;
            }
        }

        public string Codigo
        {
            get
            {
                return Com.CODIGO_;
            }
            // The new code is validated at once. On success CambiaCodigo fires; on failure CODIGO_
            // is set back to an empty string, so reading Codigo after assigning an unknown code
            // returns "" instead of the value given.
            set
            {
                Com.CODIGO_ = value;
                if (Com.Validar())
                {
                    if ((CambiaCodigo != null))
                        CambiaCodigo();
                    return;
                }
                Com.CODIGO_ = "";
            }
        }

        public short PtoVta
        {
            // The point of sale lives in Tal.BOCA_, so SetTalonario failing resets it to 0, and
            // Resetear discards it together with Tal_.
            get
            {
                return Tal.BOCA_;
            }
            set
            {
                Tal.BOCA_ = value;
            }
        }

        /// <summary>
        /// Set by GetProximoNro for generated vouchers and by callers or GrabarAnulacionLote
        /// otherwise; Resetear leaves it untouched.
        /// </summary>
        public int Numero { get; set; }

        public string Letra
        {
            // Stored in CxT.LETRA_, so validating CxT in SetTalonario can replace it.
            get
            {
                return CxT.LETRA_;
            }
            set
            {
                CxT.LETRA_ = value;
            }
        }

        public bool NoAtomico { get; set; }

        /// <summary>
        /// Set by SetTalonario; while it is 0, TieneCAE, LlevaCAEA and EsFiscal all return false
        /// without touching Tal.
        /// </summary>
        public int IdTalona { get; set; }
        

        /// <summary>
        /// Settable so an existing DEPOSITOS instance can be shared; GetTalUser overwrites its
        /// NUMERO_ with the user's deposit on every call.
        /// </summary>
        public DEPOSITOS Dep {
            get {
                if (Dep_ == null) {
                    Dep_ = new DEPOSITOS(EN);
                }
                return Dep_;
            }
            set {
                Dep_ = value;
            }
        }


        public string CtaXDifCambio
        {
            get
            {
                // Reads PG_CTADIF from the single P_GENERAL row with id 1 and keeps it; an empty
                // result is not cached, so the query repeats on the next read.
                if (string.IsNullOrEmpty(CtaXDifCambio_))
                {
                    CtaXDifCambio_ = EN.DB.GetString("Select PG_CTADIF from P_GENERAL Where PG_ID=1");
                }
                return CtaXDifCambio_;
            }
        }

        public bool HayMonedas
        {
            get
            {
                // True only when a difference-of-exchange account is configured, some account has
                // CUE_MON__ above 1, and MONEDAS has rows. The counts run only while the cached
                // value is still false.
                if (!HayMonedas_ && !string.IsNullOrEmpty(CtaXDifCambio))
                {
                    HayMonedas_ = (EN.DB.GetNumber("select count(*) from CUENTAS WHERE CUE_MON__ > 1") > 0) && EN.DB.GetNumber("select count(*) from MONEDAS") > 0;
                }
                return HayMonedas_;
            }
        }

        private BEVentas VentasHelper_;
        /// <summary>
        /// Created with EN on first use unless a caller injects one; SetDtoXVenta relies on state
        /// it keeps between calls.
        /// </summary>
        public BEVentas VentasHelper 
        {

            get {
                if (VentasHelper_ == null) {
                    VentasHelper_ = new BEVentas(EN);
                }
                return VentasHelper_;
            }
            set
            {
                VentasHelper_ = value;
            }
        }

        public bool ClaveLimCred { get; set; }

        // Parametros
        public bool CerrarAlGrabar {
            // Compor upper-cases the option text, so "SI" matches however it was typed. Its
            // containment pre-check is a substring test, and "GRABACION" also occurs inside
            // "IMPRIMIRREPORTEPOSTGRABACION", so what this returns in that case depends on
            // ExtractTexto.
            get {
                return Compor("GRABACION") == "SI";
            }
        }
        public bool TomarFocoDirectoDG {
            get {
                return Compor("TOMARFOCODIRECTODG-*") == "SI";
            }
        }
        public int Color {
            get {
                int vRdo = FuncionesComunes.NNInt32(Compor("COLORACION"));
                if (vRdo != 0) {
                    return vRdo;
                }
                return vRdo;
            }
        }
        /// <summary>
        /// Needs the option and a related code (CONTRA_) of exactly three characters after
        /// trimming; SiEtapa1_2 can write CONTRA_, which changes this result.
        /// </summary>
        public bool AbreContraCompro {
            get {
                return Compor("ABRIRCONTRACOMPROB") == "SI" && Com.CONTRA_.Trim().Length == 3;
            }
        }

        /// <summary>
        /// Hace2daEtapa forces this to true regardless of the option or of CONTRA_.
        /// </summary>
        public bool ContraComproSilencioso
        {
            get
            {
                return (Compor("ABRIRCONTRACOMPROBSILENCIOSO") == "SI" && Com.CONTRA_.Trim().Length == 3) || Hace2daEtapa;
            }
        }
        
        public int LimiteLineas {
            get {                
                return FuncionesComunes.NNInt32(Compor("LIMITELINEASW"));                
            }
        }
        /// <summary>
        /// Both date locks apply to sales vouchers only; for any other type the option is ignored.
        /// </summary>
        public bool BloqueaFechaMayor {
            get {
                return (Compor("BLOQUEAULTFECHA") == "SI" && EsVentas);
            }
        }
        public bool BloqueaFechaMenor {
            get {
                return (Compor("BLOQUEAFECHAMENOR") == "SI" && EsVentas);
            }
        }
        public bool PrimeroArt {
            get {
                return Compor("ARTICULOPRIMERCAMPO") == "SI";
            }
        }
        public bool BajarLinea {
            get {
                return Compor("BAJARLINEA") == "SI";
            }
        }
        public bool BotonDescripcionMemo {
            get {
                return Compor("BOTONDESCRIPCIONMEMO") == "SI";
            }
        }
        public bool BotonBuscadorXAtributo {
            get {
                return Compor("BOTONBUSCADORXATRIB") == "SI";
            }
        }
        public bool NoPasarObservaPorRegla {
            get {
                return Compor("BOTONBTOPOREGLA") == "SI";                
            }            
        }
        public short MuestraColumnaEnUnidad {
            get {
                return FuncionesComunes.NNInt16(Compor("MUESTRACOLUMNAENUNIDAD"));
            }
        }
        public bool MuestraPeso {
            get {
                return FuncionesComunes.NNBoolean(Compor("VERPESO") == "SI");
            }
        }
        /// <summary>
        /// Reuses one UNIDADES instance and sets its number on every read. It returns "" when the
        /// option gives 0 or the unit does not validate.
        /// </summary>
        public string MuestraColumnaEnUnidad_Nombre {
            get {
                if (Uni_ == null) {
                    Uni_ = new UNIDADES(EN);
                }
                Uni_.NUMERO_ = MuestraColumnaEnUnidad;
                if (Uni_.NUMERO_ != 0 && Uni_.Validar())
                {
                    return Uni_.NOMBRE_;
                } else
                {
                    return "";
                }
            }
        }
        public bool ConCtaMadreN1 {
            get {
                return Compor("CTAMADREPORMARCAN1") == "SI";
            }
        }
        /// <summary>
        /// GetTalUser compares this value with TAL_BOCA_, not with TAL_NUMERO_, so it is used there
        /// as a point of sale.
        /// </summary>
        public short TalonarioPorDefecto {
            get {
                return FuncionesComunes.NNInt16(Compor("TALONARIOXDEFECTO"));
            }
        }
        public bool ValidaCtaAFIP {
            get {
                return FuncionesComunes.NNString(Compor("VALIDACTAAFIP")) == "SI";
            }
        }
        /// <summary>
        /// Returns null rather than an empty array when the option is empty. Otherwise it splits on
        /// commas without trimming: "1,2" gives "1" and "2", while "1, 2" gives "1" and " 2".
        /// </summary>
        public string[] CajasHabili {
            get {
                if (FuncionesComunes.NNString(Compor("CAJASHABILITADAS")) == "")  return null;                
                return FuncionesComunes.NNString(Compor("CAJASHABILITADAS")).Split(',');                
            }
        }
        public bool MostrarOrden {
            get {
                return FuncionesComunes.NNString(Compor("CAMPOORDENCOMPRA")) == "SI";
            }
        }
        public bool AceptaExcel {
            get {
                return FuncionesComunes.NNString(Compor("ACEPTAEXCEL")) == "SI";
            }
        }
        public bool MuestraModos {
            get {
                return FuncionesComunes.NNString(Compor("MUESTRAMODOSFACT")) == "SI";
            }
        }
        public int ReportePostGrabacion {
            get {
                return FuncionesComunes.NNInt32(Compor("IMPRIMIRREPORTEPOSTGRABACION"));
            }
        }

        public string ImpresoraParaReportePostGrabacion
        {
            get
            {
                // The returned text comes from the upper-cased COMPOR_ copy, so a printer name
                // stored here is always in upper case.
                return Compor("IMPRIMIRREPORTEPOSTGRABACIONEN");
            }
        }

        public bool EnviarPorAPI {
            get {
                return FuncionesComunes.NNString(Compor("ENVIARPORAPI")) == "SI";
            }
        }

        public bool NoPasarNroPorRegla {
            get {
                return FuncionesComunes.NNString(Compor("NOPASARNROPORREGLA")) == "SI";
            }
        }


        /// <summary>
        /// Applies only to sales vouchers; EsModoSeguro and its dependents inherit that
        /// restriction.
        /// </summary>
        public bool EsPtoVta {
            get {
                return Compor("ESPTOVTA") == "SI" && EsVentas;
            }
        }

        public bool HeredaFecha {
            get {
                return Compor("HEREDAFECHA") == "SI";
            }
        }
        
        public bool CampoCantidadEsSoloEnteros {
           get {
                return (Compor("SOLOENTEROSCANTIDAD") == "SI");
            }
        }

        public bool EsModoSeguro {
            get {
                // Evaluated left to right: EsPtoVta only reads COMPOR_, so the last Setear call is
                // MODOSEGURO and leaves that row loaded in PH.
                return (EsPtoVta && EN.PH.Setear("MODOSEGURO") && EN.PH.BOOLE1_);
            }
        }

        /// <summary>
        /// Reads TEXTO1_ right after EsModoSeguro has loaded the MODOSEGURO row into PH, so this
        /// order must be kept; any Setear call inserted between them would make TEXTO1_ come from
        /// another row.
        /// </summary>
        public string ClaveModoSeguro {
            get {
                if (EsModoSeguro) {
                    return EN.PH.TEXTO1_;
                }
                return "";
            }
        }

        public bool EsModoSeguroSilencioso
        {
            get
            {
                // Reuses the MODOSEGURO row that EsModoSeguro just loaded and reads its BOOLE2_;
                // it is false whenever secure mode is off.
                return EsModoSeguro && EN.PH.BOOLE2_;                
            }
        }

        /// <summary>
        /// Title from the VALORESADICIONALESD row's TEXTO1_, untrimmed, and only when its BOOLE1_
        /// is on.
        /// </summary>
        public string ValoresAdicionalesTitulo {
            get {
                string vRdo = "";
                if (EN.PH.Setear("VALORESADICIONALESD")) {
                    if (EN.PH.BOOLE1_) {
                        vRdo = EN.PH.TEXTO1_;
                    }
                }
                return vRdo;
            }
        }

        /// <summary>
        /// Applies only to sales vouchers.
        /// </summary>
        public bool ConCantid1 {
            get {
                return Compor("CONCANTIDAD1") == "SI" && EsVentas;
            }
        }
        // HotKey
        public int HotKey {
            get {
                return FuncionesComunes.NNInt32(Compor("HOTKEYNUMERO"));
            }
        }

        // CtaCteXDef
        public string CtaCteXDef {
            get {
                return Compor("CTACTEXDEFECTO");
            }
        }
        // Abrir Cajón
        public bool AbreCajon {
            get {
                return Compor("ABRIRCAJON") == "SI";
            }
        }

        // Cobra con_ (solo aplica en pto vta)
        public string PregCobraCon {
            get {
                return Compor("PREGUNTACOBRACON");
            }
        }

        // MuestraVendedor
        public bool MuestraVendedor {
            get {
                return Compor("MUESTRAVENDEDOR") == "SI";
            }
        }
        public bool ConVendedorPorDefecto {
            get {
                return Compor("PONERVENDEDORXDEFECTO") == "SI";
            }
        
        }
        // DiasVence
        public int DiasVence {
            get {
                return FuncionesComunes.NNInt32(Compor("DIASDIFENVTO"));
            }
        }

        // DiasVence
        public short DiasVenceCampo {
            get {
                return FuncionesComunes.NNInt16(Compor("CAMPOFECVTODIFDIAS"));
            }
        }

        // Avisa si hay documentos Vencidos
        public bool AvisaDeFacturasVencidas {
            get {
                // These options are trimmed, upper-cased and tested with StartsWith, so any value
                // beginning with "SI" counts, unlike the exact == "SI" tests elsewhere.
                return Compor("AVERIGUARDEUD").Trim().ToUpper().StartsWith("SI");
            }
        }
        // percep
        public bool CalculaPercepIIBB {
            get {
                return Compor("CALCPERCEPIIBB").Trim().ToUpper().StartsWith("SI");
            }
        }

        public bool TomaPercepOriginal {
            get
            {
                return Compor("TOMARPERCEPORIGBONIF").Trim().ToUpper().StartsWith("SI");
            }
        }

        public bool CalculaPercepIIBBNLP {
            get {
                return Compor("CALCPERCCONLIMPRE").Trim().ToUpper().StartsWith("SI");
            }
        }
        

        public bool CalculaPercepMunicipal {
            get {
                return Compor("CALCPERCMUNICIPAL").Trim().ToUpper().StartsWith("SI");
            }
        }

        // Localidad de Entrega
        public bool ConLocalidadEntrega {
            get {
                return Compor("LOCALIDADENTREGA").Trim().ToUpper().StartsWith("SI");
            }
        }
        public bool CalculaPercepIVA {
            get {
                return Compor("CALCPERCIVA").Trim().ToUpper().StartsWith("SI");
            }
        }
        public bool PercibeArticulosPermitidos {
            get {
                return Compor("PERCIBEPORARTCOMPROB").Trim().ToUpper().StartsWith("SI");
            }
        }
        public bool MuestraRentabilidad {
            get {
                // Applies only to sales vouchers, and uses the same StartsWith test as the
                // perception options.
                return EsVentas && Compor("MOSTRARRENTABILIDAD").Trim().ToUpper().StartsWith("SI");
            }
        }
        public bool MuestraListas {
            get {
                return Compor("MOSTRARLISTA") == "SI";
            }
        }
        public int CampoCtaParaListaPorDefecto
        {
            get {
                return FuncionesComunes.NNInt32(Compor("CAMPOCTAPARALISTA"));
            }
        }
        public bool PrecioBloqueado
        {
            get
            {
                return Compor("BLOQUEAPRECIOS") == "SI";
            }
        }
        public bool SoloSubePrecio
        {
            get
            {
                return Compor("SOLOLISTAQSUBE") == "SI";
            }
        }
        public decimal MontoLimite
        {
            get
            {
                return FuncionesComunes.NNDecimal(Compor("PERMITEMONTOSELEC"));
            }
        }
        // MonedaXDefecto
        public short MonedaXDefecto
        {
            get
            {
                // A result of 0 is replaced by 1, so a voucher never reports currency 0: an option
                // of "0" gives 1, while "2" gives 2.
                short vRdo = FuncionesComunes.NNInt16(Compor("MONEDAXDEFECTO"));
                if (vRdo == 0) vRdo = 1;
                return vRdo;
            }
        }
        public bool AceptaMontoCero
        {
            get
            {
                return Compor("ACEPTAMONTOCERO") == "SI";
            }
        }
        public int ForPagXDef
        {
            get
            {
                return FuncionesComunes.NNInt32(Compor("FORMADEPAGO"));
            }
        }
        public int ForPagXCta
        {
            get
            {
                return FuncionesComunes.NNInt32(Compor("FORMADEPAGOXCLIENTE"));
            }
        }
        public bool MuestraPrecioFinal
        {
            get
            {
                return Compor("MUESTRAPRECIOFINAL") == "SI";
            }
        }
        //=================Otros validadores
        public bool BloqueaLineaEnCero
        {
            get
            {
                return Compor("BLOQUEAENCERO") == "SI";
            }
        }
        public bool ValidaMaximaBonificacion
        {
            get
            {
                return Compor("VALIDAMAXIMABONIFICACION") == "SI";
            }
        }
        public bool ListasXLinea
        {
            get
            {
                return Compor("LISTASXLINEA") == "SI";
            }
        }
        public bool RecalPrecPorRegla
        {
            get
            {
                return Compor("RECCAMEPORREGLA") == "SI";
            }
        }
        public bool RecalPrecAPartirDeOtro
        {
            get
            {
                return Compor("RECCAMEAPARTDEOTRO") == "SI";
            }
        }
        public bool PermiteDtosGenerales
        {
            get
            {
                // Also true without the option for manually numbered purchase vouchers.
                return Compor("PERMITEDTOSGRAL") == "SI" || (EsCompras && !EsGenerado);
            }
        }
        public decimal RentabilidadMinima
        {
            get
            {
                return FuncionesComunes.NNDecimal(Compor("RENTABILIDADMIN"));
            }
        }
        public bool MostrarColumnaDeDescuentos
        {
            get
            {
                // The discount column option applies only to sales vouchers.
                return Compor("MUESTRADESCUENTO") == "SI" && EsVentas;
            }
        }
        public bool AlRecalcularNoTocarDtos
        {
            get
            {
                return Compor("NOTOCARDTOSALRECALCULAR") == "SI";
            }
        }
        public bool TraerSoloNoVencidosPorRegla
        {
            get
            {
                return Compor("SOLOPRECIOSNOVENCIDOS") == "SI";
            }
        }
        public bool SoloListasXTipoPresupuesto
        {
            get
            {
                return Compor("SOLOLOXTIPODEPRESUP") == "SI";
            }
        }
        public bool SolapaHijos
        {
            get
            {
                return Compor("SOLAPHIJOS") == "SI";
            }
        }
        public bool ModiHijos
        {
            get
            {
                return Compor("MODIHIJOS") == "SI";
            }
        }
        public bool NOImprimeHijos
        {
            get
            {
                return Compor("NOMOSTRARCANTINFORMES") == "SI";
            }
        }

        public bool NOImprimePadres
        {
            get
            {
                return Compor("NOMOSTRARCPAJAXCHILDS") == "SI";
            }
        }

        public bool SignoHijosOpuesto
        {
            get
            {
                return Compor("SIGNOOPUESTOITEM") == "SI";
            }
        }
        public bool PasaSoloHijos
        {
            get
            {
                return Compor("PASASOLOHIJOS") == "SI";
            }
        }
        public bool NoDuplicarArticulos
        {
            get
            {
                return Compor("NODUPLIART") == "SI";
            }
        }
        public bool ResumirYOcultarArticulos
        {
            get
            {
                return Compor("RESUMIRYOCARTDUP") == "SI";
            }
        }
        public bool BuscadorArtNoExacto
        {
            get
            {
                return Compor("BUSQART2ATRIB") == "SI";
            }
        }
        public bool Pasar_a_Historico
        {
            get
            {
                return Compor("PASARHISTORICO") == "SI";
            }
        }
        public bool BotonCantidadesHistoricas
        {
            get
            {
                return Compor("BTOHISTORICOS") == "SI";
            }
        }
        public bool NoAgregarLineasPorRegla
        {
            get
            {
                return Compor("NOAGREGARLINEAS") == "SI";
            }
        }
        public bool SoloCantidadesMenorIgualPorRegla
        {
            get
            {
                return Compor("SOLOCANTITIDMENORIGUAL") == "SI";
            }
        }
        public bool NoCambiarArticuloPorRegla
        {
            get
            {
                return Compor("NOCAMBIARART") == "SI";
            }
        }
        public bool NoCargarAManoSiTieneReglaDeOtro
        {
            get
            {
                return Compor("NOCARGARAMANO") == "SI";
            }
        }
        public bool PasaCeroPorRegla
        {
            get
            {
                return Compor("PASARCEROMAS") == "SI";
            }
        }
        public bool MuestraDepositos
        {
            get
            {
                return Compor("MUESTRADEPOSITO") == "SI";
            }
        }
        public int DepositoXDef
        {
            get
            {
                return FuncionesComunes.NNInt32(Compor("DEPOSITOXDEFECTO"));
            }
        }
        public bool SinCtrlStock
        {
            get
            {
                return Compor("PERMITESINSTOCK") == "SI";
            }
        }
        public bool BotonStkDep
        {
            get
            {
                return Compor("BSTOCKXDEPO") == "SI";
            }
        }
        public bool CargaPrecioXBulto
        {
            get
            {
                return Compor("CARGAPRECIOXBULTO") == "SI";
            }
        }

        public bool ConNrosSerie
        {
            get
            {
                // Needs both the voucher's SERIES option and the SERIALES parameter row with
                // BOOLE1_ on; ControlarSerialesNegativos uses the same row's BOOLE2_.
                return Compor("SERIES") == "SI" && EN.PH.Setear("SERIALES") && EN.PH.BOOLE1_;
            }
        }

        public bool ControlarSerialesNegativos 
        {
            get
            {
                return Compor("SERIES") == "SI" && EN.PH.Setear("SERIALES") && EN.PH.BOOLE2_;
            }
        }


        public bool ConNroDespacho
        {
            get
            {
                return Compor("DESPACHOIMPORT") == "SI";
            }
        }
        public bool AceptaCantidadDePresentacion
        {
            get
            {
                return Compor("ACEPTAPRESENTACION") == "SI";
            }
        }
        public bool MuestraStkEnReglas
        {
            get
            {
                return Compor("MOSTRARENREGLAS") == "SI";
            }
        }

        public bool ValidaStkEnReglas
        {
            get
            {
                return Compor("VALIDARENREGLAS") == "SI";
            }
        }

        public bool VerUbicacionXLinea
        {
            get
            {
                return Compor("MOSTRARUBILINEA") == "SI";
            }
        }

        public bool CenCosXLinea {
            get
            {
                return Compor("CENCOSXLINEA") == "SI";
            }
        }
        public bool CenCosGral { get
            {
                return Compor("CENCOSGRAL") == "SI";
            }
        }
        public bool FiltraCentrosPorCuenta
        {
            get
            {
                return Compor("FILTRARCENCOS") == "SI";
            }
        }
        public bool FiltraCentrosPorTipo
        {
            get
            {
                return Compor("FILTROSINTIPOS") == "SI";
            }
        }
        public bool CenCosDelAuto { get
            {
                return Compor("CENCOSDEAUTO") == "SI";
            }
        }

        public bool PideNroCAI
        {
            get
            {
                return Compor("PEDIRCAI") == "SI";
            }
        }

        public bool MuestraCheckActCosto
        {
            get
            {
                // Needs the voucher option and the ACTCOSTODIALOG row with BOOLE1_ on.
                return (Compor("ACTCOSTO") == "SI" && EN.PH.Setear("ACTCOSTODIALOG") && EN.PH.BOOLE1_);
            }
        }
        
        public bool NoHaceRetencion
        {
            get
            {
                return Compor("NORETENER") == "SI";
            }
        }

        public string ComproRecargo
        {
            get
            {
                return Compor("COMPROXRECARGO");
            }
        }

        public string ComproDescuento
        {
            get
            {
                return Compor("COMPROXDESCUENTO");
            }
        }

        public string ListaCobPag
        {
            get {
                // Splits CAJASCOB on commas, drops blank items, quotes each remaining item with
                // SQLTexto and joins them with commas, then removes the final comma. "A,,B"
                // becomes the quoted A, a comma and the quoted B. Items are not trimmed before
                // quoting, so " B" keeps its space. No items give "".
                string ListaCob = FuncionesComunes.NNString(Compor("CAJASCOB"));
                string[] vLista = ListaCob.Split(',');
                string vRdo = "";
                foreach (string L in vLista) {
                    if (!string.IsNullOrEmpty(L.Trim())) {
                        vRdo = vRdo + FuncionesComunes.SQLTexto(L) + ",";
                    }
                }

                if (!string.IsNullOrEmpty(vRdo)) {
                    vRdo = vRdo.Remove(vRdo.LastIndexOf(","));
                }
                return vRdo;
            }
        }

        public bool AceptaDtosConIVA
        {
            get
            {
                return Compor("ACEPTADTOCONIVA") == "SI";
            }
        }

        public string AplicaACuentaEspecifica
        {
            get
            {
                return (FuncionesComunes.NNString(Compor("APLICAACUENTA")));
            }
        }
        
        public bool AplicaDtosORecargosAuto
        {
            get
            {
                return Compor("RECDTOAUTO") == "SI";
            }
        }

        public short CajaXDefecto
        {
            get
            {
                return FuncionesComunes.NNInt16(Compor("CAJA_POR_DEFECTO"));
            }
        }
        
        public bool GrabaVendedor
        {
            get
            {
                return Compor("GRABARVEND") == "SI";
            }
        }

        public bool MuestraFecVen
        {
            get
            {
                return Compor("MOSTRARFECVEND") == "SI";
            }
        }

        public bool ConFechaDeEntrega
        {
            get
            {
                return Compor("FECHAENTREGA") == "SI";
            }
        }

        public bool ControlaLimiteCreditoCtaCte
        {
            get
            {
                return Compor("CONTROLARCTACTE") == "SI";
            }
        }

        public bool ConTransportes
        {
            get
            {
                return Compor("CONTRANSP") == "SI";
            }
        }

        public short CampoDelTransporte
        {
            get
            {
                return FuncionesComunes.NNInt16(Compor("CAMPOTRANSP"));
            }
        }

        public bool PideDomicilioCuenta
        {
            get
            {
                return Compor("PEDIRDOMICILIO") == "SI";
            }
        }

        public bool PideObra
        {
            get
            {
                return Compor("PIDEOBRA") == "SI";
            }
        }

        public bool ObraSinCuenta
        {
            get
            {
                // Only meaningful when PideObra is also on; the OBRASINCUENTA option alone gives
                // false.
                return PideObra && (Compor("OBRASINCUENTA") == "SI");
            }
        }

        public bool OcultaPrecios
        {
            get
            {
                return Compor("OCULTARPRECIOS") == "SI";
            }
        }

        public string MuestraEstados
        {
            get
            {
                return Compor("MUESTRAESTADOS");
            }
        }

        public string EstadoPermitido
        {
            get
            {
                return Compor("ESTADOSPERMITIDOS");
            }
        }

        public int EstadoDeImpresion
        {
            get
            {
                return FuncionesComunes.NNInt32(Compor("ESTADOIMPRES"));
            }
        }

        public bool SoloPreparadosPorRegla
        {
            get
            {
                return Compor("SOLOEXPREPARADOS") == "SI";
            }
        }

        public bool AceptaRemitoCarnico
        {
            get
            {
                return Compor("LUIGISOLVOLOR") == "SI";
            }
        }

        public bool ActualizaCarrito
        {
            get
            {
                // Besides the option, it requires FuncionesComunes.SysInfo to equal one of the two
                // fixed values compared here.
                return Compor("ACTUALIZACARRITO") == "SI" && (FuncionesComunes.SysInfo == "Ixdefen" || FuncionesComunes.SysInfo == "Syvovio");
            }
        }

        public short EstadoACambiar
        {
            get
            {
                return FuncionesComunes.NNInt16(Compor("ESTADOACAMBIAR"));
            }
        }

        public int Etapas_Fac
        {
            get {
                // Reads the ETAPAS row. It returns 1 when Codigo equals TEXTO1_, 2 when it equals
                // TEXTO2_ but not TEXTO1_, and 0 otherwise or when the row is off. The comparisons
                // are exact and untrimmed.
                if (EN.PH.Setear("ETAPAS") && EN.PH.BOOLE1_) {
                    if (Codigo == EN.PH.TEXTO1_ || Codigo == EN.PH.TEXTO2_) {
                        if (Codigo == EN.PH.TEXTO1_) {
                            return 1;
                        } else {
                            return 2;

                        }
                    }
                }
                return 0;
            }
         }

        public bool SiEtapa1_2 {
            get {
                // This getter has a side effect: when Codigo occurs in the TEXTO1_ list, it writes
                // three characters into Com.CONTRA_, which then changes AbreContraCompro and
                // ContraComproSilencioso. The Contains test is case-sensitive.
                if (EN.PH.Setear("ETAPAS1 2") && EN.PH.BOOLE1_) {
                    string vEtapa = EN.PH.TEXTO1_;
                    if (vEtapa.Contains(Codigo)) {
                        int vPos = FuncionesComunes.InStr(1, vEtapa, Codigo); // Busco la posición del comprobante buscado en las etapas 1.2 (comp original)
                        // Reads three characters starting five positions after the match. For a
                        // three-letter code this skips the code itself and the two characters that
                        // follow it, which is where the related code is expected.
                        Com.CONTRA_ = FuncionesComunes.Mid(vEtapa, vPos + 5, 3); // Le saco los 3 caracteres del comprobante relacionado
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// When set, ContraComproSilencioso is true regardless of its option.
        /// </summary>
        public bool Hace2daEtapa { get; set; }

        public bool MuestraDtosXPagoATermino
        {
            get
            {
                return Compor("MUESTRADTOXPAGOATERM") == "SI";
            }
        }

        public bool MuestraColores
        {
            get
            {
                return Compor("COLORESPORATRIBUTOCOMPROB") == "SI";
            }
        }


        public int GetIdImportacion(int lote) {
            // Returns the id of the first AUTOIMPORTACION row for the lot that has at least one
            // improducto row joined through id_ckl; the lot number is written into the SQL as
            // quoted text.
            string SQL = "SELECT FIRST 1 au.id FROM AUTOIMPORTACION au join improducto im ON au.id = im.id_ckl where " +
            "au.lote = '" + lote + "'";
            return this.EN.DB.GetNumber(SQL);
        }

    /// <summary>
    /// Drops the voucher, talonario, letter, style and currency records, so the next read of any of
    /// them creates an empty one. Dep_, Uni_, Sis_, VentasHelper_, the cached account and currency
    /// flags, Numero, IdTalona and the CAE and fiscal helpers are kept. Reset fires last.
    /// </summary>
    public void Resetear()
        {
            Com_ = null;
            Tal_ = null;
            CxT_ = null;
            Est_ = null;
            Mon_ = null;
            if ((Reset != null))
                Reset();
        }

        /// <summary>
        /// Acts only for generated vouchers; for manual ones Numero is left as it was. It fixes the
        /// talonario from the current Letra, PtoVta and IDTal, draws from that talonario's CREG_
        /// generator (creating it when missing), and when CheckAfip is set on a CAE talonario that
        /// is not CAEA, aligns Numero with the last number reported by CAEHelper. If no talonario
        /// can be set, it zeroes Numero and throws.
        /// </summary>
        public void GetProximoNro(int i = 0, short IDTal = 0, bool CheckAfip = false)
        {
            if (EsGenerado)
            {
                if (SetTalonario(Letra, PtoVta, IDTal))
                {
                    // Each talonario has its own generator named "CREG_" plus its number, for
                    // example CREG_12 for talonario 12; GetTalonarios and VuelveNumerador use the
                    // same name.
                    var a_Gen = "CREG_" + Tal.NUMERO_;
                    int vNumero = 0;
                    if (!EN.DB.ExisteGenerador(a_Gen))
                    {
                        EN.DB.CrearGenerador(a_Gen);
                    }
                    vNumero = EN.DB.Gen_ID(a_Gen, i);
                    // The +1-i adjustment makes both calling modes yield the next number. If
                    // Gen_ID returns 41 with i=0, Numero is 42; if it returns 42 with i=1, Numero
                    // is 42+1-1=42.
                    vNumero = vNumero + 1 - i;
                    // Keeps Numero at 0 or above, whatever the generator or the increment
                    // returned.
                    if (vNumero < 0)
                    {
                        vNumero = 0;
                    }
                    Numero = vNumero;
                    // The non-short-circuit & evaluates TieneCAE even when CheckAfip is false; the
                    // check only proceeds when both are true.
                    if (TieneCAE & CheckAfip)
                    {
                        if (!LlevaCAEA)
                        {
                            // The helper is given this instance as a BEComproCon or a
                            // BEComproNoCon, whichever the runtime type is; a base instance sets
                            // neither.
                            var CCon = this as BEComproCon;
                            if (CCon != null)
                            {
                                this.CAEHelper.CCon = CCon;
                            }
                            var CnoC = this as BEComproNoCon;
                            if (CnoC != null)
                            {
                                this.CAEHelper.CNoC = CnoC;
                            }
                            // Testing mode is chosen whenever a debugger is attached or the
                            // database name contains "_TEST"; otherwise production is used.
                            if (System.Diagnostics.Debugger.IsAttached || (EN.Base.Contains("_TEST")))
                            {
                                CAEHelper.Modo = ModosCAE.Testing;
                                CAEHelper.ConDebug = true;
                            } else
                            {
                                CAEHelper.Modo = ModosCAE.Produccion;
                            }
                            var vUltimoAFIP = CAEHelper.SolicitarUltNro(PtoVta, Letra, Codigo);
                            // -1 and 0 are both treated as no usable answer, and the generator's
                            // number is kept.
                            if (vUltimoAFIP != -1 && vUltimoAFIP != 0)
                            {
                                // When the service is ahead, its number wins. If the generator
                                // gave 42 but the service reports 45, Numero becomes 46 and the
                                // generator is set to 46.
                                if (vUltimoAFIP + 1 != Numero)
                                {
                                    Numero = vUltimoAFIP + 1;
                                    EN.DB.SetGenerator(a_Gen, Numero);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Numero = 0;
                    throw new Exception("No se ha podido asignar la boca. Por favor verifique la configuración de talonarios.");
                }
            }
        }

        /// <summary>
        /// Returns a drawn number only for generated receipts, payments or CAEA vouchers, and only
        /// when the generator still equals Numero. If another number has been drawn since, nothing
        /// is changed. It uses the talonario from the last SetTalonario, and any exception is
        /// discarded, so the caller gets no signal either way.
        /// </summary>
        public void VuelveNumerador()
        {
            try
            {
                if (EsGenerado)
                {
                    if (EsCobros || EsPagos || LlevaCAEA)
                    {
                        var a_Gen = "CREG_" + Tal.NUMERO_;
                        if (Numero == EN.DB.Gen_ID(a_Gen, 0))
                        {
                            EN.DB.SetGenerator(a_Gen, Numero - 1);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Looks up the code for the current Letra and Codigo in TBL_COMPRO_IVA; it returns 0 when
        /// no row validates.
        /// </summary>
        public short GetCodComAFIP()
        {
            TBL_COMPRO_IVA vComIva = new TBL_COMPRO_IVA(EN) { LETRA_ = Letra, CODCOM_ = Codigo };
            if (vComIva.Validar())
            {
                return vComIva.CODIGO_;
            }
            return 0;
        }

        public DataTable ConsultarComprobantes(Dictionary<string, object> cp)
        {
            try
            {
                string vParams = "";
                vParams += "";
                vParams = vParams + "0" + ",";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("@STKP_SUCO_")) vParams = vParams + FuncionesComunes.SQLTexto(FuncionesComunes.Left(cp["@STKP_SUCO_"].ToString(), 3)) + ",";
                else vParams += "";
                if (FuncionesComunes.NNInt32(cp[""]) == 1) vParams = vParams + FuncionesComunes.SQLTexto("CONTABLE") + ",";
                else if (FuncionesComunes.NNInt32(cp[""]) == 2) vParams = vParams + FuncionesComunes.SQLTexto("NOCONTABLE") + ",";
                else vParams += "";
                vParams += "";
                if (FuncionesComunes.NNInt32(cp[""]) == 0) vParams += "";
                else vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLFecha(FuncionesComunes.NNDateTime(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLFecha(FuncionesComunes.NNDateTime(cp[""])) + ",";
                else vParams += "";
                if (FuncionesComunes.NNInt32(cp[""]) == 1) vParams += "";
                else vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams = vParams + FuncionesComunes.SQLNumero(2) + ",";
                vParams = vParams + "0" + ",";
                if (cp.ContainsKey("@COMANU")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["@COMANU"])) + ",";
                else vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams = vParams + FuncionesComunes.SQLTexto("") + ",";
                vParams = vParams + "0" + ",";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                string vSQL = "" + vParams;
                return EN.Query(vSQL);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// First assembles a comma-separated argument list from cp, and then a SqlKata query over
        /// it with joins, optional filters, and either a single raw select (SoloCantidad) or the
        /// full column list with ordering. filtroCom is split on ';' into an IN filter. ForPage is
        /// applied only when nroPagina is not 0; for example, page 3 with 100 rows skips 200 and
        /// takes 100. Any exception returns null.
        /// </summary>
        public DataTable ConsultarComprobantesFarma(Dictionary<string, object> cp, string filtroCom = "", int tipoCta = 0, bool SoloCantidad = false, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                string vParams = "";
                if (cp.ContainsKey("@COMNUM")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["@COMNUM"])) + ",";
                else vParams += "";
                vParams = vParams + "1" + ",";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("@STKP_SUCO_")) vParams = vParams + FuncionesComunes.SQLTexto(FuncionesComunes.Left(cp["@STKP_SUCO_"].ToString(), 3)) + ",";
                else vParams += "";
                vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLFecha(FuncionesComunes.NNDateTime(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLFecha(FuncionesComunes.NNDateTime(cp[""])) + ",";
                else vParams += "";
                vParams += "";
                if (cp.ContainsKey("@NUBLE")) vParams = vParams + FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp["@NUBLE"]).Trim(' ')) + ",";
                else vParams += "";
                if (cp.ContainsKey("@OPC")) vParams = vParams + FuncionesComunes.SQLTexto("" + FuncionesComunes.NNString(cp["@OPC"]).Trim(' ') + "") + ",";
                else vParams += "";
                if (cp.ContainsKey("@STKA_NROFCH")) vParams = vParams + FuncionesComunes.SQLTexto("" + FuncionesComunes.NNString(cp["@STKA_NROFCH"]).Trim(' ') + "") + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("@ROM_REM_")) vParams = vParams + FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp["@ROM_REM_"])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLTexto("" + FuncionesComunes.NNString(cp[""]) + "") + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                vParams = vParams + FuncionesComunes.SQLNumero(0) + ",";
                vParams = vParams + "0" + ",";
                if (cp.ContainsKey("@COMANU")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["@COMANU"])) + ",";
                else vParams += "";
                if (cp.ContainsKey("CENCOSXLINEA")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["CENCOSXLINEA"])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("@COM_PED_")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["@COM_PED_"])) + ",";
                else vParams += "";
                vParams = vParams + FuncionesComunes.SQLTexto(" ") + ",";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                vParams += "";
                // This value is appended as ", 1" with the comma in front, unlike the other
                // arguments, which end with a comma.
                if (cp.ContainsKey("") && FuncionesComunes.NNBoolean(cp[""]))
                {
                    vParams = vParams + "," + FuncionesComunes.SQLNumero(1);
                }

                FirebirdCompiler vCompiler = new FirebirdCompiler();
                Query vQuery = new Query().FromRaw("" + vParams + "");
                vQuery.LeftJoin("", "", "", "-*").LeftJoin("", "", "", "-*");
                if (cp.ContainsKey(""))
                {
                    vQuery.LeftJoin("", "", "", "-*");
                    vQuery.Where("", FuncionesComunes.NNInt32(cp[""]));
                }
                vQuery.WhereRaw("");
                if (cp.ContainsKey(""))
                {
                    vQuery.WhereRaw(FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp[""])) + "" + FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp[""])) + "");
                }
                if (cp.ContainsKey(""))
                {
                    vQuery.Where("", "", cp[""]);
                }
                if (cp.ContainsKey(""))
                {
                    vQuery.Where("", "", cp[""]);
                }
                if (!string.IsNullOrEmpty(filtroCom))
                {
                    string[] vComprobantes = filtroCom.Split(';');
                    vQuery.WhereIn<string>("", vComprobantes);
                }
                if (SoloCantidad)
                {
                    vQuery.SelectRaw("");
                }
                else
                {
                    vQuery.Select("", "", "", "", "", "", "", "", "", "", "")
                        .SelectRaw("")
                        .SelectRaw("")
                        .Select("", "", "", "", "", "")
                        .SelectRaw("")
                        .Select("", "", "", "", "", "", "", "", "")
                        .SelectRaw("")
                        .Select("", "");
                    vQuery.OrderBy("").OrderBy("");
                    if (nroPagina != 0)
                    {
                        vQuery.ForPage(nroPagina, nRegistros);
                    }
                }
                SqlResult vResult = vCompiler.Compile(vQuery);
                string vSQL = vResult.Sql;
                // The compiled SQL refers to its values by binding names, so the bindings have to
                // be loaded into EN.DB before EN.Query runs it.
                EN.DB.ImportParameters(vResult.NamedBindings);
                return EN.Query(vSQL);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The SQL text comes from the MEMO1_ of a parameter row, with asi substituted in by
        /// Replace. Without that row it returns null; errors are logged and also give null.
        /// </summary>
        public DataTable ConsultarComprobante(int asi)
        {
            try
            {
                if (EN.PH.Setear("") && !string.IsNullOrEmpty(EN.PH.MEMO1_))
                {
                    string vSQL = EN.PH.MEMO1_;
                    return EN.Query(vSQL.Replace("", asi.ToString()));
                }
                return null;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error("" + ex.Message + "" + ex.InnerException?.Message);
                return null;
            }
        }

        public DataTable ConsultarComprobantesPaginados(Dictionary<string, object> cp, int tipoCta = 0, bool SoloCantidad = false, int nroPagina = 0, int nRegistros = 100, long ConPedidoFriar = 0)
        {
            try
            {
                string vParams = "";
                if (cp.ContainsKey("@COMNUM")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["@COMNUM"])) + ",";
                else vParams += "";
                if (FuncionesComunes.NNBoolean(cp[""])) vParams = vParams + "1" + ",";
                else vParams = vParams + "0" + ",";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("@STKP_SUCO_"))
                {
                    // Assigning Codigo validates the code, may raise CambiaCodigo, and may leave
                    // Codigo empty. The joins chosen below by EsNOContable and EsContable depend
                    // on this assignment.
                    Codigo = FuncionesComunes.Left(cp["@STKP_SUCO_"].ToString(), 3);
                    vParams = vParams + FuncionesComunes.SQLTexto(Codigo) + ",";
                }
                else
                {
                    vParams += "";
                }
                if (FuncionesComunes.NNInt32(cp[""]) == 1 || FuncionesComunes.NNBoolean(cp[""]) || FuncionesComunes.NNBoolean(cp[""]) || FuncionesComunes.NNBoolean(cp[""]) || FuncionesComunes.NNBoolean(cp[""]))
                {
                    vParams = vParams + FuncionesComunes.SQLTexto("CONTABLE") + ",";
                }
                else if (FuncionesComunes.NNInt32(cp[""]) == 2)
                {
                    vParams = vParams + FuncionesComunes.SQLTexto("NOCONTABLE") + ",";
                }
                else
                {
                    vParams += "";
                }
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (FuncionesComunes.NNInt32(cp[""]) == 0) vParams += "";
                else vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLFecha(FuncionesComunes.NNDateTime(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLFecha(FuncionesComunes.NNDateTime(cp[""])) + ",";
                else vParams += "";
                if (FuncionesComunes.NNInt32(cp[""]) == 1) vParams += "";
                else vParams += "";
                if (cp.ContainsKey("@NUBLE")) vParams = vParams + FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp["@NUBLE"]).Trim(' ')) + ",";
                else vParams += "";
                if (cp.ContainsKey("@OPC")) vParams = vParams + FuncionesComunes.SQLTexto("" + FuncionesComunes.NNString(cp["@OPC"]).Trim(' ') + "") + ",";
                else vParams += "";
                if (cp.ContainsKey("@STKA_NROFCH")) vParams = vParams + FuncionesComunes.SQLTexto("" + FuncionesComunes.NNString(cp["@STKA_NROFCH"]).Trim(' ') + "") + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("@ROM_REM_")) vParams = vParams + FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp["@ROM_REM_"])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLTexto("" + FuncionesComunes.NNString(cp[""]) + "") + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                vParams = vParams + FuncionesComunes.NNInt16(cp[""]).ToString() + ",";
                if (FuncionesComunes.NNBoolean(cp[""])) vParams = vParams + "1" + ",";
                else vParams = vParams + "0" + ",";
                if (cp.ContainsKey("@COMANU")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["@COMANU"])) + ",";
                else vParams += "";
                if (cp.ContainsKey("CENCOSXLINEA")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["CENCOSXLINEA"])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("@COM_PED_")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp["@COM_PED_"])) + ",";
                else vParams += "";
                if (FuncionesComunes.NNBoolean(cp[""]) && FuncionesComunes.NNBoolean(cp[""]))
                {
                    vParams = vParams + FuncionesComunes.SQLTexto(" ") + ",";
                }
                else if (FuncionesComunes.NNBoolean(cp[""]))
                {
                    vParams = vParams + FuncionesComunes.SQLTexto("") + ",";
                }
                else
                {
                    vParams = vParams + FuncionesComunes.SQLTexto("") + ",";
                }
                vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                if (cp.ContainsKey("") && FuncionesComunes.NNBoolean(cp[""])) vParams = vParams + FuncionesComunes.SQLNumero(1) + ",";
                else vParams += "";
                if (cp.ContainsKey("") && FuncionesComunes.NNBoolean(cp[""])) vParams = vParams + FuncionesComunes.SQLNumero(1) + ",";
                else vParams += "";
                if (cp.ContainsKey("") && FuncionesComunes.NNBoolean(cp[""])) vParams = vParams + FuncionesComunes.SQLNumero(1) + ",";
                else vParams += "";
                if (cp.ContainsKey("") && FuncionesComunes.NNBoolean(cp[""])) vParams = vParams + FuncionesComunes.SQLNumero(1) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("")) vParams = vParams + FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(cp[""])) + ",";
                else vParams += "";
                if (cp.ContainsKey("") && FuncionesComunes.NNBoolean(cp[""])) vParams += "";
                else vParams += "";
                if (cp.ContainsKey("") && FuncionesComunes.NNBoolean(cp[""]))
                {
                    vParams = vParams + "," + FuncionesComunes.SQLNumero(1);
                }

                FirebirdCompiler vCompiler = new FirebirdCompiler();
                Query vQuery = new Query().FromRaw("" + vParams + "");
                vQuery.LeftJoin("", "", "", "-*").LeftJoin("", "", "", "-*");
                // The join depends on whether the voucher just assigned is an accounting or a
                // non-accounting one; if it is neither, no join is added even when ConPedidoFriar
                // is positive.
                if (ConPedidoFriar > 0)
                {
                    if (EsNOContable)
                    {
                        vQuery.Join("", "", "", "-*", "");
                    }
                    if (EsContable)
                    {
                        vQuery.Join("", "", "", "-*", "");
                    }
                }
                if (cp.ContainsKey("") && FuncionesComunes.NNInt32(cp[""]) == 1 && !SoloCantidad)
                {
                    vQuery.LeftJoin("", j => j.On("", "", "-*").WhereRaw(""));
                    vQuery.LeftJoin("", j => j.On("", "", "-*").WhereRaw(""));
                }
                if (FuncionesComunes.NNInt32(cp[""]) != 0)
                {
                    if (FuncionesComunes.NNInt32(cp[""]) == 1)
                    {
                        vQuery.WhereRaw("");
                    }
                    else
                    {
                        vQuery.WhereRaw("");
                    }
                }
                if (FuncionesComunes.NNInt32(cp[""]) == 1 && cp.ContainsKey(""))
                {
                    vQuery.Where("", FuncionesComunes.NNDateTime(cp[""]));
                }
                if (cp.ContainsKey(""))
                {
                    vQuery.WhereRaw(FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp[""])) + "" + FuncionesComunes.SQLTexto(FuncionesComunes.NNString(cp[""])) + "");
                }
                if (!string.IsNullOrEmpty(FuncionesComunes.NNString(cp[""]).Trim(' ')))
                {
                    string vFiltros = FuncionesComunes.NNString(cp[""]).Trim(' ');
                    int vCant = 0;
                    // At most ten conditions are added, because vCant runs from 0 to 9; with
                    // twelve items in the list, the last two are ignored. ExtractValor shortens
                    // vFiltros on each pass.
                    while (!string.IsNullOrEmpty(vFiltros) && vCant <= 9)
                    {
                        vQuery.WhereRaw("" + FuncionesComunes.ExtractValor(ref vFiltros));
                        vCant++;
                    }
                }
                if (cp.ContainsKey(""))
                {
                    vQuery.Where("", "", cp[""]);
                }
                if (cp.ContainsKey(""))
                {
                    vQuery.Where("", "", cp[""]);
                }
                if (SoloCantidad)
                {
                    vQuery.SelectRaw("");
                }
                else
                {
                    vQuery.Select("", "", "", "", "", "", "", "", "", "", "")
                        .SelectRaw("")
                        .SelectRaw("")
                        .Select("", "", "", "", "", "")
                        .SelectRaw("")
                        .Select("", "", "", "", "", "", "", "", "")
                        .SelectRaw("")
                        .Select("", "");
                    if (ConPedidoFriar > 0)
                    {
                        vQuery.Select("");
                    }
                    if (cp.ContainsKey("") && FuncionesComunes.NNInt32(cp[""]) == 1)
                    {
                        vQuery.SelectRaw("").SelectRaw("").SelectRaw("");
                    }
                    vQuery.OrderBy("").OrderBy("");
                    if (nroPagina != 0)
                    {
                        vQuery.ForPage(nroPagina, nRegistros);
                    }
                }
                SqlResult vResult = vCompiler.Compile(vQuery);
                string vSQL = vResult.Sql;
                // Same ordering rule as in ConsultarComprobantesFarma: bindings first, then the
                // query.
                EN.DB.ImportParameters(vResult.NamedBindings);
                return EN.Query(vSQL);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies every entry of cp into EN.DB parameters and adds one more, made from "ESPTOVTA"
        /// formatted with the point-of-sale pattern; cp must contain "ESPTOVTA" or the indexer
        /// throws.
        /// </summary>
        public DataTable ConsultarLoteComprobantes(Dictionary<string, object> cp)
        {
            string vSQL = "";
            EN.DB.ImportParameters(cp);
            EN.DB.AddParameter<string>("", FuncionesComunes.NNInt32(cp["ESPTOVTA"]).ToString(FormatosDatos.PtoVta));
            return EN.Query(vSQL);
        }

        /// <summary>
        /// In a single transaction, writes one annulled movement per number in the requested range:
        /// for accounting vouchers an ASIENTOS entry plus a MOVCONTABLES row, for non-accounting
        /// ones a MOVNOCONTABLES row. It returns how many were written. For example, numbers 101 to
        /// 105 give 5. Any failure rolls back everything and returns 0. A reversed range, or a code
        /// of neither kind, commits with 0.
        /// </summary>
        public int GrabarAnulacionLote(Dictionary<string, object> cp)
        {
            string sErr = null;
            int vCant = 0;
            try
            {
                EN.InicioTransaccion();
                // Assigning Codigo validates "@STKP_SUCO_"; EsContable and EsNOContable below read
                // the resulting record.
                Codigo = cp["@STKP_SUCO_"].ToString();
                if (EsContable)
                {
                    MOVCONTABLES MCO = new MOVCONTABLES(EN);
                    ASIENTOS ASI = new ASIENTOS(EN);
                    int vHasta = FuncionesComunes.NNInt32(cp[""]);
                    for (int vNro = FuncionesComunes.NNInt32(cp[""]); vNro <= vHasta; vNro++)
                    {
                        // PtoVta and Letra are stored inside Tal and CxT, and Numero is set per
                        // pass. DescriCorta, NroComMostrar and NroComGrabacion below read these
                        // values, so they must be set first.
                        PtoVta = FuncionesComunes.NNInt16(cp["ESPTOVTA"]);
                        Letra = FuncionesComunes.NNString(cp["@NUBLE"]);
                        Numero = vNro;
                        // The ASIENTOS and MOVCONTABLES objects are reused on every pass; each
                        // field is assigned again before Agregar, so no value carries over from
                        // the previous number.
                        ASI.NUMERO_ = EN.DB.Gen_ID("", 1);
                        ASI.ASINUM_ = ASI.NUMERO_;
                        ASI.FECHA_ = EN.FechaServer();
                        // The concept text uses DescriCorta and NroComMostrar, so it shows the
                        // number assigned in this pass.
                        ASI.CONCEP_ = DescriCorta + " (" + NroComMostrar + "";
                        ASI.OCULTA_ = false;
                        ASI.FECING_ = EN.FechaServer();
                        ASI.PRESUP_ = false;
                        ASI.SUBTIP_ = 0;
                        ASI.HORA_ = EN.HoraServer();
                        ASI.DEPOSI_ = EN.Usuario.DEPOSI_;
                        ASI.ASIDEP_ = EN.Usuario.DEPOSI_;
                        ASI.TIPO_ = FuncionesComunes.NNInt16(FuncionesComunes.ETipoAsientos.Normal);
                        ASI.RESPON_ = EN.Usuario.NUMERO_;
                        ASI.UNINEG_ = EN.Usuario.UNINEG_;
                        if (!ASI.Agregar(false, ref sErr))
                        {
                            throw new Exception(sErr);
                        }
                        MCO.ASIENT_ = ASI.NUMERO_;
                        MCO.UNINEG_ = EN.Usuario.UNINEG_;
                        MCO.COMPRO_ = Codigo;
                        // The account comes from ConsultarPrimerCtaCte, which queries again for
                        // every record.
                        MCO.CTACTE_ = ConsultarPrimerCtaCte();
                        MCO.FORPAG_ = FuncionesComunes.NNInt16(FuncionesComunes.EForPag.fpCtaCte);
                        MCO.NUMTIT_ = MCO.CTACTE_;
                        MCO.MONEDA_ = 1;
                        MCO.LISPRE_ = 1;
                        MCO.OBSERV_ = "";
                        MCO.FECHA_ = EN.FechaServer();
                        MCO.FECVEN_ = EN.FechaServer();
                        MCO.FECANU_ = EN.FechaServer();
                        // NROCOM_ is the compact storage form built from the PtoVta, Numero and
                        // Letra of this pass.
                        MCO.NROCOM_ = NroComGrabacion;
                        if (!MCO.Agregar(false, ref sErr))
                        {
                            throw new Exception(sErr);
                        }
                        vCant++;
                    }
                }
                if (EsNOContable)
                {
                    // Same pattern as the accounting branch, without an ASIENTOS entry; NUMINT_ is
                    // set to 0 for every row.
                    MOVNOCONTABLES MNC = new MOVNOCONTABLES(EN);
                    int vHasta = FuncionesComunes.NNInt32(cp[""]);
                    for (int vNro = FuncionesComunes.NNInt32(cp[""]); vNro <= vHasta; vNro++)
                    {
                        PtoVta = FuncionesComunes.NNInt16(cp["ESPTOVTA"]);
                        Letra = FuncionesComunes.NNString(cp["@NUBLE"]);
                        Numero = vNro;
                        MNC.NUMINT_ = 0;
                        MNC.UNINEG_ = EN.Usuario.UNINEG_;
                        MNC.COMPRO_ = Codigo;
                        MNC.VENDED_ = 1;
                        MNC.CTACTE_ = ConsultarPrimerCtaCte();
                        MNC.RESPON_ = EN.Usuario.NUMERO_;
                        MNC.DEPOSI_ = EN.Usuario.DEPOSI_;
                        MNC.DEPORI_ = EN.Usuario.DEPOSI_;
                        MNC.ESTADO_ = 1;
                        MNC.FORPAG_ = FuncionesComunes.NNInt16(FuncionesComunes.EForPag.fpCtaCte);
                        MNC.MONEDA_ = 1;
                        MNC.LISPRE_ = 1;
                        MNC.OBSERV_ = "";
                        MNC.FECHA_ = EN.FechaServer();
                        MNC.FECANU_ = EN.FechaServer();
                        MNC.NROCOM_ = NroComGrabacion;
                        if (!MNC.Agregar(false, ref sErr))
                        {
                            throw new Exception(sErr);
                        }
                        vCant++;
                    }
                }
                EN.FinTransaccion();
            }
            catch (Exception)
            {
                EN.RollbackTransaccion();
                vCant = 0;
            }
            return vCant;
        }

        /// <summary>
        /// Returns the single number produced by its query through EN.GetNumber.
        /// </summary>
        public int ConsultarPrimerCtaCte()
        {
            string vSQL = "";
            return EN.GetNumber(vSQL);
        }

        public string GetLetraEmisora(int emite, int recibe)
        {
            // Letra is cleared as a side effect, which also clears CxT.LETRA_, before the letter
            // is looked up from the two ids.
            Letra = "";
            EN.DB.AddParameter<int>("", emite);
            EN.DB.AddParameter<int>("", recibe);
            string vSQL = "";
            return EN.DB.GetString(vSQL);
        }

        /// <summary>
        /// With id 0, takes the first COMPROXTAL row for Codigo, filtered by letter and point of
        /// sale only when those are given; with a non-zero id, that talonario is used directly. If
        /// it does not validate, talonario, point of sale, letter and IdTalona are all cleared and
        /// the method returns false. On success it loads the letter link and the print style and
        /// records IdTalona.
        /// </summary>
        public bool SetTalonario(string sLetra = "", short nPtoVta = 0, short id = 0)
        {
            string vSQL;
            if (id == 0)
            {
                vSQL = "SELECT FIRST 1 TAL_NUMERO_ FROM COMPROXTAL WHERE CXT_COMPRO_=@CODCOM";
                if (!string.IsNullOrEmpty(sLetra)) vSQL = vSQL + " AND CXT_LETRA_=@LETRA";
                if (nPtoVta != 0) vSQL = vSQL + " AND CXT_BOCA_=@BOCA";
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter<string>("@CODCOM", Codigo);
                EN.DB.AddParameter<string>("@LETRA", sLetra);
                EN.DB.AddParameter<short>("@BOCA", nPtoVta);
                // The number is narrowed to a short, so talonario numbers are expected to fit in
                // that range.
                Tal.NUMERO_ = FuncionesComunes.NNInt16(EN.DB.GetNumber(vSQL));
            }
            else
            {
                Tal.NUMERO_ = id;
            }            
            if (!Tal.Validar())
            {
                Tal.NUMERO_ = 0;
                Tal.NOMBRE_ = "";
                PtoVta = 0;
                Letra = "";
                IdTalona = 0;
                return false;
            }
            // CxT is loaded for this voucher and talonario; since Letra reads CxT.LETRA_, the
            // letter afterwards is whatever this validation leaves there.
            CxT.COMPRO_ = Codigo;
            CxT.TALONA_ = Tal.NUMERO_;
            CxT.Validar();
            // Estilo is read only after Tal is loaded, because generated vouchers take their style
            // from the talonario.
            Est.NUMERO_ = Estilo;
            Est.Validar();
            IdTalona = Tal.NUMERO_;
            return true;

        }


        /// <summary>
        /// For each row that has both a CONTRAC number and a DETCON number, loads the matching
        /// non-accounting detail line for CODIGO_ and sets its quantity to VEXCEL minus CF_CANT__.
        /// For example, 10 and 4 give 6. Each change is logged as DETNOCON "M". It returns true if
        /// at least one line was updated. A null or empty table opens no transaction; any error
        /// rolls back and is rethrown wrapped.
        /// </summary>
        public bool LimpiarPendientes(DataTable dt)
        {
            DETMOVCONTABLES DMCO = new DETMOVCONTABLES(EN);
            DETMOVNOCONART DMN = new DETMOVNOCONART(EN);
            string sErr = "";
            bool bRdo = false;
            try
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        EN.DB.InicioTransaccion();
                        foreach (DataRow dr in dt.Rows)
                        {
                            decimal nCant = 0;
                            decimal nVexcel = 0;
                            int nC = 0;
                            int nD = 0;
                            if (dr["CF_CANT__"] != null)
                            {
                                nCant = FuncionesComunes.NNDecimal(dr["CF_CANT__"]);
                                var tianterior = FuncionesComunes.NNInt32(dr["TXEANT"]);
                                var catianterior = FuncionesComunes.NNInt16(dr["TXECT"]);
                                nVexcel = FuncionesComunes.NNDecimal(dr["VEXCEL"]);
                                nC = FuncionesComunes.NNInt32(dr["CONTRAC"]);
                                nD = FuncionesComunes.NNInt32(dr["DETCON"]);
                                if (nC > 0 && nD > 0)
                                {
                                    DMN.NUMERO_ = nC;
                                    DMN.NUMINT_ = nD;
                                    DMN.CODART_ = FuncionesComunes.NNString(dr["CODIGO_"]);
                                    if (DMN.Validar())
                                    {
                                        DMN.CANTID_ = FuncionesComunes.NNDecimal(nVexcel - nCant);
                                        if (DMN.Modificar("", ref sErr))
                                        {
                                            this.EN.GrabarLog("DETNOCON", "M", nD, "");
                                            bRdo = true;
                                        } else
                                        {
                                            throw new System.Exception("Error al grabar 'Detnocon': " + sErr);
                                        }
                                    }
                                }
                            }
                        }
                        //COMMIT TRANSACTION                
                        EN.DB.FinTransaccion();
                    }
                }
            }
            catch (Exception ex)
            {
                EN.DB.RollbackTransaccion();
                throw new System.Exception("Error al quitar pendientes.", ex);                
            }
            return bRdo;
        }

        /// <summary>
        /// Chooses a talonario from dtTal, which GetTalonarios must have filled, trying three
        /// points of sale in order: the user's PTOVTA_, then the user's deposit (BOCFAC_ for
        /// accounting vouchers, BOCA_ otherwise), then TalonarioPorDefecto. It returns the
        /// TAL_NUMERO_ of the first row whose TAL_BOCA_ matches, or 0. For example, PTOVTA_ 3 with
        /// rows for point of sale 1 (talonario 10) and 3 (talonario 12) gives 12.
        /// </summary>
        public short GetTalUser()
        {
            if (EN.Usuario.PTOVTA_ != 0 && dtTal != null)
            {
                foreach(DataRow dr in dtTal.Rows)
                {
                    if (FuncionesComunes.NNInt16(dr["TAL_BOCA_"]) == EN.Usuario.PTOVTA_)
                    {
                        return FuncionesComunes.NNInt16(dr["TAL_NUMERO_"]);
                    }
                }
            }
            // Dep is overwritten with the user's deposit on every call, even when no later step
            // finds a match.
            Dep.NUMERO_ = EN.Usuario.DEPOSI_;
            if (Dep.Validar()) {
                short vRdo = FuncionesComunes.NNInt16(Dep.BOCA_);
                if (EsContable)
                {
                    vRdo = FuncionesComunes.NNInt16(Dep.BOCFAC_);
                }
                if (vRdo != 0 && dtTal != null) {
                    foreach (DataRow dr in dtTal.Rows) {
                        if (FuncionesComunes.NNInt16(dr["TAL_BOCA_"]) == vRdo) {
                            return FuncionesComunes.NNInt16(dr["TAL_NUMERO_"]);
                        }
                    }
                }
            }
            short vTalDef = TalonarioPorDefecto;
            if (vTalDef > 0 && dtTal != null)
            {
                foreach (DataRow dr in dtTal.Rows)
                {
                    if (FuncionesComunes.NNInt16(dr["TAL_BOCA_"]) == vTalDef)
                    {
                        return FuncionesComunes.NNInt16(dr["TAL_NUMERO_"]);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Lists every talonario with TIPIMP_ 1 and a point of sale of 0 or more, for all vouchers,
        /// one row per letter link. Unlike GetTalonarios, it does not store the result in dtTal.
        /// </summary>
        public DataTable GetTalonariosFiscales()
        {
            string vSelect = "SELECT TAL_NUMERO_,TAL_NOMBRE_,TAL_ESTILO_,TAL_BOCA_,cxt_letra_,TAL_PREGUN_,TAL_IMPRIM_,TAL_VISPRE_,TAL_ESCAEA_,TAL_CONCAE_,TAL_TIPIMP_,TAL_CANTCOPIAS_ " +
                            "FROM talonarios JOIN COMPROXTAL ON TAL_NUMERO_=COMPROXTAL.CXT_TALONA_ WHERE TAL_TIPIMP_=1 AND TAL_BOCA_>=0";
            vSelect = vSelect + " order by TAL_NOMBRE_, TAL_NUMERO_, Cxt_letra_";

            return EN.Query(vSelect);
        }

        public DataTable GetTalonarios(string sletra = "", bool todos = false, string sCod = "")
        {
            string vSelect = "SELECT TAL_NUMERO_,TAL_NOMBRE_,TAL_ESTILO_,TAL_BOCA_,cxt_letra_,TAL_PREGUN_,TAL_IMPRIM_,TAL_VISPRE_,TAL_ESCAEA_,TAL_CONCAE_,TAL_TIPIMP_,TAL_IMPORTCLOUD_ " +
                              "FROM talonarios JOIN COMPROXTAL ON TAL_NUMERO_=COMPROXTAL.CXT_TALONA_ ";
            if (!todos)
            {
                vSelect = vSelect +  "WHERE cxt_COMPRO_=@CODCOM";
            } else
            {
                vSelect = vSelect +  "WHERE 1=1";
            }
            if (!string.IsNullOrEmpty(sletra))
            {
                vSelect = vSelect +  " AND cxt_letra_=@LETRA";
            }
            vSelect = vSelect + " order by TAL_NOMBRE_, TAL_NUMERO_, Cxt_letra_";
            EN.DB.AddParameter<string>("@CODCOM", string.IsNullOrEmpty(sCod) ? Codigo : sCod);
            EN.DB.AddParameter<string>("@LETRA", sletra);
            dtTal = EN.Query(vSelect);
            if (dtTal.Rows.Count > 0)
            {
                // The column is added only once, so calling this again on the same table does not
                // fail.
                if (!dtTal.Columns.Contains("ULT_NUMERO"))
                {
                    dtTal.Columns.Add("ULT_NUMERO", typeof(int));
                }
                foreach (DataRow dr in dtTal.Rows)
                {
                    var vGen = "CREG_" + FuncionesComunes.NNString(dr["TAL_NUMERO_"]);
                    if (EN.DB.ExisteGenerador(vGen))
                    {
                        // With increment 0 the generator value is read, not advanced, so listing
                        // talonarios consumes no numbers; talonarios without a generator show 0.
                        dr["ULT_NUMERO"] = EN.DB.Gen_ID(vGen, 0);
                    } else
                    {
                        dr["ULT_NUMERO"] = 0;
                    }
                }
            }
            return dtTal;
        }
        /// <summary>
        /// Returns the account linked to this voucher for the given imputation, using the user's
        /// business unit when uni is 0.
        /// </summary>
        public string GetCuenta(FuncionesComunes.EImputaciones imp, int uni = 0)
        {
            if (uni == 0) uni = EN.Usuario.UNINEG_;
            EN.DB.AddParameter<int>("@UNINEG_", uni);
            EN.DB.AddParameter<string>("@CODCOM", Codigo);
            EN.DB.AddParameter<FuncionesComunes.EImputaciones>("@IMPUTACION_", imp);
            return EN.DB.GetString("SELECT FIRST 1 IMPUTAP_CTACON_ FROM IMPUTAPELIDOS WHERE IMPUTAP_UNINEG_=@UNINEG_ AND IMPUTAP_COMPO_=@CODCOM AND IMPUTAP_CAMPO_=@IMPUTACION_");
        }

        /// <summary>
        /// Looks up a key in the voucher's COMPOR_ option text, case-insensitively, by searching an
        /// upper-cased copy. When the key is not found it returns ""; otherwise it returns what
        /// ExtractTexto gives for that key. The containment test is a substring test, so a key that
        /// is the start of a longer key, such as ABRIRCONTRACOMPROB inside
        /// ABRIRCONTRACOMPROBSILENCIOSO, passes it too.
        /// </summary>
        public string Compor(string sCod)
        {
            if (Com.COMPOR_.ToUpper().Contains(sCod.ToUpper()))
            {
                string vdatos = Com.COMPOR_.ToUpper();
                return FuncionesComunes.ExtractTexto(ref vdatos,sCod.ToUpper(),"SI","=","-*");
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// True when RANGOSXCOMPRO has any row at all, whatever the voucher.
        /// </summary>
        public bool ConRangoCom()
        {
            return EN.DB.GetNumber("SELECT COUNT(*) FROM RANGOSXCOMPRO") > 0;
        }

        /// <summary>
        /// Returns the number of the image whose MEMO1_ equals the given name.
        /// </summary>
        public int ImgYaExiste(string nombre)
        {
            EN.DB.ClearAllParameters();
            EN.DB.AddParameter<string>("@NOMBRE", nombre);
            return EN.DB.GetNumber("SELECT numero_ FROM IMAGENES WHERE MEMO1_=@NOMBRE");
        }

        /// <summary>
        /// Removes only the link between the non-accounting movement and the image; the image
        /// record itself is kept. It returns false after a rollback on any failure.
        /// </summary>
        public bool EliminarImagenNoContable(int noCon, IMAGENES img, LOGS Log)
        {
            IMG_MOVNOCONTA Noc = new IMG_MOVNOCONTA(EN);
            string sErr = "";
            try
            {
                EN.DB.InicioTransaccion();                
                Noc.NCONTA_ = noCon;                
                Noc.IMAGEN_ = img.NUMERO_;
                if (!Noc.Eliminar("", false, ref sErr))
                {
                    throw new System.Exception("Error al eliminar relacion a imágenes: " + sErr);
                }
                //COMMIT TRANSACTION                
                EN.DB.FinTransaccion();
                return true;
            }
            catch (Exception)
            {
                EN.DB.RollbackTransaccion();                
                return false;
            }
        }
        /// <summary>
        /// With continuar false, inserts the image and then links it. With continuar true, the
        /// image must already validate and only the link is added. Either path commits and returns
        /// true; any failure rolls back and returns false.
        /// </summary>
        public bool GrabarImagenNoContable(int noCon, IMAGENES img, LOGS Log, bool continuar = false)
        {
            IMG_MOVNOCONTA Noc = new IMG_MOVNOCONTA(EN);
            string sErr = "";
            try
            {
                EN.DB.InicioTransaccion();
                if (!continuar)
                {
                    if (!img.Agregar(false, ref sErr, Log))
                    {
                        throw new System.Exception(sErr);
                    }
                    Noc.NCONTA_ = noCon;
                    Noc.IMAGEN_ = img.NUMERO_;
                    if (!Noc.Agregar(false, ref sErr))
                    {
                        throw new System.Exception(sErr);
                    }
                    //COMMIT TRANSACTION                
                    EN.DB.FinTransaccion();
                } else
                {
                    if (img.Validar())
                    {
                        Noc.NCONTA_ = noCon;
                        Noc.IMAGEN_ = img.NUMERO_;
                        if (!Noc.Agregar(false, ref sErr))
                        {
                            throw new System.Exception(sErr);
                        }
                        //COMMIT TRANSACTION         
                        EN.DB.FinTransaccion();
                        return true;
                    }
                    else
                    {
                        throw new System.Exception("No se encontro la imágen a asignar");
                    }
                }
                return true;
            }
            catch (Exception)
            {
                EN.DB.RollbackTransaccion();                
                return false;
            }
        }

        /// <summary>
        /// Same two paths as GrabarImagenNoContable, but links through IMG_MOVCONTA to an
        /// accounting movement.
        /// </summary>
        public bool GrabarImagenContable(int contable, IMAGENES img, LOGS log, bool continuar = false)
        {
            IMG_MOVCONTA Noc = new IMG_MOVCONTA(EN);
            string sErr = "";
            try
            {
                EN.DB.InicioTransaccion();
                if (!continuar)
                {                    
                    if (!img.Agregar(false, ref sErr, log))
                    {
                        throw new Exception(sErr);
                    }
                    Noc.CONTA_ = contable;
                    Noc.IMAGEN_ = img.NUMERO_;
                    if (!Noc.Agregar(false, ref sErr))
                    {
                        throw new Exception(sErr);
                    }
                    //COMMIT TRANSACTION                
                    EN.DB.FinTransaccion();
                    return true;
                } else
                {
                    if (img.Validar())
                    {
                        Noc.CONTA_ = contable;
                        Noc.IMAGEN_ = img.NUMERO_;
                        if (!Noc.Agregar(false, ref sErr))
                        {
                            throw new Exception(sErr);
                        }
                        //COMMIT TRANSACTION                
                        EN.DB.FinTransaccion();
                        return true;
                    }
                    else
                    {
                        throw new System.Exception("No se encontro la imágen a asignar");
                    }
                }
            }
            catch (Exception)
            {
                EN.DB.RollbackTransaccion();                
                return false;
            }
        }


        /// <summary>
        /// Deletes only the link row for this accounting movement and image, and leaves the image
        /// record in place.
        /// </summary>
        public bool EliminarImagenContable(int contable, IMAGENES img, LOGS log)
        {
            IMG_MOVCONTA Noc = new IMG_MOVCONTA(EN);
            string sErr = "";
            try
            {
                EN.DB.InicioTransaccion();
                Noc.CONTA_ = contable;
                Noc.IMAGEN_ = img.NUMERO_;
                if (!Noc.Eliminar("", false, ref sErr))
                {
                    throw new System.Exception("Error al eliminar relacion a imágenes: " + sErr);
                }
                //COMMIT TRANSACTION                
                EN.DB.FinTransaccion();
                return true;
            }
            catch (Exception)
            {
                EN.DB.RollbackTransaccion();                
                return false;
            }
        }

        /// <summary>
        /// Picks the table from esContable and returns the first image linked to that movement; the
        /// id is an int written directly into the SQL text.
        /// </summary>
        public int ObtenerImagen(int asiento, bool esContable)
        {
            string vSQL = "";
            if (esContable)
            {
                vSQL = "SELECT FIRST 1 (IMAGEN_) AS LOGO  FROM IMG_MOVCONTABLE M WHERE  M.CONTA_ = " + asiento.ToString();
            } else
            {
                vSQL = "SELECT FIRST 1 (IMAGEN_) AS LOGO  FROM IMG_MOVNOCONTABLE M WHERE M.NCONTA_ = " + asiento.ToString();
            }
            try
            {
                return EN.GetEscalar(vSQL);
            } catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Each filter is added only when its argument is non-empty or non-zero. Text filters go in
        /// as parameters, while the point of sale and business unit are written in as integers. A
        /// unit filter also keeps talonarios with unit 0. Any exception leaves the empty table as
        /// the result.
        /// </summary>
        public DataTable ConsultarTalonarios(string ACompro="",string ALetra="",int ABoca=0,int AUniNeg=0)
        {
            DataTable dtDatos = new DataTable();
            string vWhere = "";
            try
            {
                EN.DB.ClearAllParameters();
                if (!string.IsNullOrEmpty(ACompro))
                {
                    vWhere = " and niveldos = @ACOMPRO";
                    EN.DB.AddParameter<string>("@ACOMPRO", ACompro);
                }
                if (!string.IsNullOrEmpty(ALetra))
                {
                    vWhere = vWhere + " and cxt_letra_ = @ALETRA";
                    EN.DB.AddParameter<string>("@ALETRA", ALetra);
                }
                if (ABoca != 0) vWhere = vWhere + " and tal_boca_ = " + ABoca.ToString();
                if (AUniNeg != 0) vWhere = vWhere + " and (tal_uninegu = " + AUniNeg.ToString() + " or tal_uninegu = 0)";
                string vSelect = "select tal_numero_,tal_nombre_,comprob_.comp_codigo_ as codcom,comp_descri_,comp_presup_,comprob_.comp_tipo_ as codtip, tiptra_descri_, tal_estilo_ ,tal_boca_,CXT_LETRA_,TAL_PREGUN_,TAL_IMPRIM_ " +
                      " from talonarios,comprob ,comprob a, COMPROXTAL,TIPTRANS where tal_compro_=a.comp_codigo_ and niveluno=comprob_.comp_codigo_ " +
                      " and tal_numero_=cxt_talona_ and comprob_.comp_tipo_=tiptra_id_ " + vWhere;

                dtDatos = EN.Query(vSelect);
            }
            catch (System.Exception)
            {
            }
            return dtDatos;
        }

        /// <summary>
        /// Lists talonarios with the voucher code and letter joined as CODCOM, grouped so each
        /// talonario and code pair appears once. The FROM part comes from
        /// BEDataUtils.FromComplement. The WHERE clause is added only for a non-zero Boca, although
        /// the parameter is always added.
        /// </summary>
        public DataTable ConsultarTalonariosCierreZ(int Boca)
        {
            DataTable dtDatos = new DataTable();

            var vSelect = 
            "SELECT" +
            "  TALONARIOS.TAL_NUMERO_," +
            "  TALONARIOS.TAL_NOMBRE_," +
            "  COMPROB.COMP_CODIGO_ || ' ' || COMPROXTAL.CXT_LETRA_ AS CODCOM"
            + BEDataUtils.FromComplement
            + (Boca != 0 ? " WHERE TALONARIOS.TAL_BOCA_ = @BOCA_" : "")
            + " GROUP BY TAL_NUMERO_, TAL_NOMBRE_, CODCOM";

            try
            {
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter<int>("@BOCA_", Boca);
                dtDatos = EN.Query(vSelect);
            }
            catch (System.Exception)
            {
                throw new System.Exception("Error al Consultar Talonarios - CierreZ");
            }

            return dtDatos;
        }


        /// <summary>
        /// In a single transaction, copies the voucher record under newCod, then its AUTOASIENTO
        /// rows, its COMPROXTAL links and its validation use case, which is named "VALIDACION_NC_"
        /// plus the code for non-accounting vouchers and "VALIDACION_" plus the code otherwise. A
        /// missing original throws, rolls back and returns false.
        /// </summary>
        public bool CopiarCom(string oriCom, string newCod)
        {
            try
            {
                EN.DB.InicioTransaccion();
                COMPROBANTES COM = new COMPROBANTES(EN);
                COM.CODIGO_ = oriCom;
                if (COM.Validar())
                {
                    COM.CODIGO_ = newCod;
                    COM.Agregar();

                    // Ahora los AutoAsientos
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter<string>("@CODINI", oriCom);
                    AUTOASIENTO AU = new AUTOASIENTO(EN);
                    AU.Consultar(AU.dt, " AND COMPRO_ = @CODINI");
                    foreach (DataRow dr in AU.dt.Rows)
                    {
                        // Each source row is loaded into the same object, given the new code and
                        // inserted, so the copies keep every other column.
                        AU.SetProperty(dr);
                        AU.COMPRO_ = newCod;
                        AU.Agregar();
                    }

                    // Los talonarios
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter<string>("@CODINI", oriCom);
                    COMPROXTAL CXT = new COMPROXTAL(EN);
                    CXT.Consultar(CXT.dt, " AND COMPRO_ = @CODINI");
                    foreach (DataRow dr in CXT.dt.Rows)
                    {
                        CXT.SetProperty(dr);
                        CXT.COMPRO_ = newCod;
                        CXT.Agregar();
                    }

                    // Use Case, 
                    USECASE USE = new USECASE(EN);
                    if (COM.TABLA_ == "NOCONTABLE")
                    {
                        USE.CODIGO_ = "VALIDACION_NC_" + oriCom;
                    }
                    else
                    {
                        USE.CODIGO_ = "VALIDACION_" + oriCom;
                    }
                    if (USE.Validar())
                    {
                        if (COM.TABLA_ == "NOCONTABLE")
                        {
                            USE.CODIGO_ = "VALIDACION_NC_" + newCod;
                        }
                        else
                        {
                            USE.CODIGO_ = "VALIDACION_" + newCod;
                        }
                        USE.NODO_ = USE.CODIGO_;
                        USE.Agregar();
                    }
                }
                else
                {
                    throw new System.Exception("El Comprobante de Origen NO exite");
                }
                //COMMIT TRANSACTION                
                EN.DB.FinTransaccion(); 
                return true;
            } catch (Exception)
            {
                EN.DB.RollbackTransaccion();
                return false;
            }
        }
        
        /// <summary>
        /// Deletes the automatic entries, the talonario links and the validation use case before
        /// the voucher record itself. An unknown code deletes nothing and still commits and returns
        /// true.
        /// </summary>
        public bool EliminarCom(string cod)
        {
            try
            {
                EN.DB.InicioTransaccion();
                COMPROBANTES COM = new COMPROBANTES(EN);
                COM.CODIGO_ = cod;
                if (COM.Validar())
                {
                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter<string>("@CODINI", cod);
                    AUTOASIENTO AU = new AUTOASIENTO(EN);
                    AU.Eliminar(" AND COMPRO_ = @CODINI");

                    EN.DB.ClearAllParameters();
                    EN.DB.AddParameter<string>("@CODINI", cod);
                    COMPROXTAL CXT = new COMPROXTAL(EN);
                    CXT.Eliminar(" AND COMPRO_ = @CODINI");

                    USECASE USE = new USECASE(EN);
                    if (COM.TABLA_ == "NOCONTABLE")
                    {
                        USE.CODIGO_ = "VALIDACION_NC_" + cod;
                    }
                    else
                    {
                        USE.CODIGO_ = "VALIDACION_" + cod;
                    }
                    if (USE.Validar())
                    {
                        USE.Eliminar();
                    }
                    COM.Eliminar();
                }
                //COMMIT TRANSACTION                
                EN.DB.FinTransaccion();
                return true;
            }
            catch (Exception)
            {
                EN.DB.RollbackTransaccion();
                return false;
            }
        }

        /// <summary>
        /// Finds the letter for the issuer's and receiver's tax conditions in ZONAIVA. Anything
        /// other than exactly one row throws, wrapped in "Error al consultar LETRA." with the cause
        /// as inner exception.
        /// </summary>
        public string ConsultarLetra(int emite, int recibe)
        {
            try
            {
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter<int>("@Emite_", emite);
                EN.DB.AddParameter<int>("@Recibe_", recibe);
                DataTable dtDatos = EN.Query("select IVA_LETRA_ from ZONAIVA WHERE IVA_JURFIS_ = @Emite_ AND IVA_NUMERO_ = @Recibe_");
                if (dtDatos.Rows.Count != 1)
                {
                    throw new System.Exception("No hay letra cargada");
                }
                return FuncionesComunes.NNString(dtDatos.Rows[0]["IVA_LETRA_"]);
            } catch (System.Exception ex)
            {
                throw new System.Exception("Error al consultar LETRA. ", ex);
            }            
        }

        /// <summary>
        /// A category of 0 skips the query and returns 0; otherwise it returns the category's
        /// CATECL_LISTA_.
        /// </summary>
        public int ConsultarListaPrecios(int Catego)
        {
            int vRdo = 0;
            try
            {
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter<int>("@CATEGO_", Catego);
                if (Catego != 0)
                {
                    string vSQL = "SELECT CATECL_LISTA_ FROM CATECLIENTES WHERE CATECL_ID_ = @CATEGO_";
                    vRdo = EN.GetNumber(vSQL);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Error al obtener número de lista de precios.", ex);
            }

            return vRdo;
        }

        /// <summary>
        /// Returns the CASOS rows whose key and file name match, with the configuration columns
        /// used for bulk invoicing.
        /// </summary>
        public DataTable ControlarFacMasiva(string Casous, string NomArch)
        {
            DataTable dtDatos = new DataTable();
            try
            {
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter<string>("@Casous_", Casous);
                EN.DB.AddParameter<string>("@NomArch_", NomArch);
                string vSQL = "SELECT CAS_AAA_,CAS_NUMERA_,CAS_FORCHEQ_,CAS_LISTAC_,CAS_LISPRE_,CAS_FECFAC_,CAS_BD___,DATASOURCE,CAS_PARCADENA_,CAS_PARBOOLEA_ FROM CASOS WHERE  CAS_CLAVE_ =@Casous_ AND CAS_CARTOR = @NomArch_";
                dtDatos = EN.Query(vSQL);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Error al calcular control de Facturación Masiva.", ex);
            }

            return dtDatos;
        }

        /// <summary>
        /// Copies the recognized filter keys into local values and ignores any others. It then
        /// builds a comma-separated argument list: dates formatted as yyyyMMdd in single quotes,
        /// numbers through NumeroFiltro, and text through SQLTexto. Any failure is rethrown as a
        /// generic message without the cause.
        /// </summary>
        public DataTable ConsultarComprobantesSeriales(short Tipo,int ExclEstado, Dictionary<string,object> Filtros)
        {
            DataTable dtDatos = new DataTable();
            string VFilSuc = "";
            string VFilCom = "";
            string VFilLetra = "";
            string VFilOc = "";
            string VFilF = "";
            string VFilFD = "";
            string VFilNroCom = "";
            string VFilRemi = "";
            string VFilFH = "";
            string VFilEstado = "";
            string VFilPed = "";
            string VFilComp = "";
            bool FilA = false;
            bool FilU = false;
            string VFilPrv = "";
            bool VFilAuto = false;
            try
            {
                if (Filtros.Count > 0) {
                    foreach (string key in Filtros.Keys) {
                        switch (key) {
                            case "@STKP_SUCO_":
                                VFilSuc = FuncionesComunes.NNString(Filtros[key]);
                                break;
                            case "@CON_AUTO_":
                                VFilAuto = FuncionesComunes.NNBoolean(Filtros[key]);
                                break;
                            case "@COMPRC":
                                VFilCom = FuncionesComunes.NNString(Filtros[key]);
                                break;
                            case "@COMCLI":
                                FilA = FuncionesComunes.NNBoolean(Filtros[key]);
                                break;
                            case "@STKA_NROFCH":
                                VFilF = FuncionesComunes.NNString(Filtros[key]);
                                break;
                            case "@COMFDE":
                                VFilFD = "'" + FuncionesComunes.NNDateTime(Filtros[key]).ToString("yyyyMMdd") + "'";
                                break;
                            case "@COMNUM":
                                VFilNroCom = NumeroFiltro(Filtros[key]);
                                break;
                            case "@ROM_REM_":
                                VFilRemi = FuncionesComunes.NNString(Filtros[key]);
                                break;
                            case "@COMFHA":
                                // Only the end date is cut to its date part first; since the
                                // format has no time fields, both dates give the same text either
                                // way.
                                VFilFH = "'" + FuncionesComunes.NNDateTime(Filtros[key]).Date.ToString("yyyyMMdd") + "'";
                                break;
                            case "@COMANU":
                                VFilEstado = NumeroFiltro(Filtros[key]);
                                break;
                            case "@OCA_NUM__":
                                FilU = FuncionesComunes.NNBoolean(Filtros[key]);
                                break;
                            case "@COM_PED_":
                                VFilPed = NumeroFiltro(Filtros[key]);
                                break;
                            case "@COMPRO":
                                VFilComp = NumeroFiltro(Filtros[key]);
                                break;
                            case "@STKA_SOLOA":
                                VFilPrv = FuncionesComunes.NNString(Filtros[key]);
                                // The supplier text is upper-cased and its single quotes are
                                // replaced by spaces before it is quoted.
                                VFilPrv = VFilPrv.ToUpper().Replace("'", " ");
                                break;
                            case "@NUBLE":
                                VFilLetra = FuncionesComunes.NNString(Filtros[key]);
                                break;
                            case "@OPC":
                                VFilOc = FuncionesComunes.NNString(Filtros[key]);
                                break;
                        }
                    }
                }

                // "@OCA_NUM__" takes precedence over "@COMCLI". Letter, "@OPC" and "@STKA_NROFCH"
                // are passed only when "@COMPRC" is present. The state filter applies only when
                // Tipo is 1, and an ExclEstado of 0 passes nothing.
                string vSQL = "" +
                    (!string.IsNullOrEmpty(VFilNroCom) ? VFilNroCom : "") + "," +
                    Tipo.ToString() + "," +
                    (!string.IsNullOrEmpty(VFilSuc) ? FuncionesComunes.SQLTexto(VFilSuc) : "") + "," +
                    (FilU ? "" : (FilA ? "1" : "0")) + "," +
                    (!string.IsNullOrEmpty(VFilFD) ? VFilFD : "") + "," +
                    (!string.IsNullOrEmpty(VFilFH) ? VFilFH : "") + "," +
                    (!string.IsNullOrEmpty(VFilCom) && !string.IsNullOrEmpty(VFilLetra) ? FuncionesComunes.SQLTexto(VFilLetra) : "") + "," +
                    (!string.IsNullOrEmpty(VFilCom) && !string.IsNullOrEmpty(VFilOc) ? FuncionesComunes.SQLTexto("" + VFilOc + "") : "") + "," +
                    (!string.IsNullOrEmpty(VFilCom) && !string.IsNullOrEmpty(VFilF) ? FuncionesComunes.SQLTexto("" + VFilF + "") : "") + "" +
                    (!string.IsNullOrEmpty(VFilRemi) ? FuncionesComunes.SQLTexto(VFilRemi) : "") + "," +
                    (!string.IsNullOrEmpty(VFilEstado) && Tipo == 1 ? VFilEstado : "") + "," +
                    (!string.IsNullOrEmpty(VFilComp) ? VFilComp : "") + "," +
                    (VFilAuto ? "" : "") + "," +
                    (!string.IsNullOrEmpty(VFilPrv) ? FuncionesComunes.SQLTexto(VFilPrv) : "") + "," +
                    (ExclEstado != 0 ? FuncionesComunes.NNString(ExclEstado) : "") + "," +
                    (!string.IsNullOrEmpty(VFilPed) ? VFilPed : "") + "";
                dtDatos = EN.Query(vSQL);
            }
            catch (System.Exception)
            {
                throw new System.Exception("Error al Consultar Comprobantes - Seriales");
            }
            return dtDatos;
        }

        /// <summary>
        /// An empty or null value yields an empty string, so the argument stays blank; anything
        /// else is converted to an int and formatted with SQLNumero.
        /// </summary>
        private static string NumeroFiltro(object valor)
        {
            if (string.IsNullOrEmpty(FuncionesComunes.NNString(valor))) return "";
            return FuncionesComunes.SQLNumero(FuncionesComunes.NNInt32(valor));
        }

        /// <summary>
        /// Returns the first value of campo that appears a second time, scanning rows in order, or
        /// "" when every value is distinct. A repeated empty value also returns "", which reads the
        /// same as having no duplicates.
        /// </summary>
        public string HayDuplicados(DataTable dt, string campo = "CODART")
        {
            List<string> codigos = new List<string>();

            foreach(DataRow dr in dt.Rows)
            {
                string cod = FuncionesComunes.NNString(dr[campo]);
                if (codigos.Contains(cod))
                {
                    return cod;
                }
                codigos.Add(cod);
            }
            
            return "";
        }

        /// <summary>
        /// Finds the greatest number of days between today and a joined row's due date, or its
        /// issue date when PorFechaEmision is set. Only open items of the account with a positive
        /// balance and positive total are considered, and the first row of the descending order is
        /// returned. The column name comes from a fixed pair, so only those two names can reach the
        /// SQL text.
        /// </summary>
        public int GetMaxDiasVencidos (int Cuenta, bool PorFechaEmision = false)
        {
            int vRdo = 0;
            try {
                EN.DB.ClearAllParameters();
                EN.DB.AddParameter<int>("@CODCTA", Cuenta);
                string cmpfecha = PorFechaEmision ? "FECEMI_" : "FECVTO_";
                string vSQL = "select FIRST 1 datediff(DAY,a." + cmpfecha + ",current_date) AS DIFERENCIA from COMPRAC,COMPRAC a WHERE " +
                    "COMPRAC.NROORD_=a.NROORD_ and a.NROORD_>0 AND a.FECVTO_ is not null and comprac.FECCANCEL is null " +
                    "AND COMPRAC.FECVTO_ is not null and COMPRAC.NROORD_>0 and comprac.SALDO_>0 and a.IMPTOT_>0 AND COMPRAC.CTACTE_=@CODCTA " +
                    "ORDER BY DIFERENCIA DESC";
                vRdo = EN.GetNumber(vSQL);
            } catch (Exception ex)
            {
                throw new System.Exception("Error calcular máximo días Vencidos", ex);
            }
            return vRdo;
        }

        /// <summary>
        /// Lines flagged as service (ART_SERVIC 1) are left untouched. Otherwise the customer's
        /// discount string is fetched, with the line quantity or -1 when sinCantid is set, and
        /// stored in DTO. It is then folded into one equivalent percentage, and the optional offer
        /// columns are filled from VentasHelper.
        /// </summary>
        public void SetDtoXVenta(DataRow row, int cliente, bool sinCantid = false)
        {
            if (FuncionesComunes.NNInt16(row["ART_SERVIC"]) == 1) return;
            string codigo = FuncionesComunes.NNString(row["CODART"]);
            if (sinCantid)
            {
                row["DTO"] = VentasHelper.GetDtos_Clientes(cliente, codigo, -1);
            }
            else
            {
                row["DTO"] = VentasHelper.GetDtos_Clientes(cliente, codigo, FuncionesComunes.NNDecimal(row["CF_CANT__"]));
            }
                        
            decimal Nro = 100;
            var Lista = FuncionesComunes.NNString(row["DTO"]);
            // Discounts are applied one after another: items are split on '+' and decimal commas
            // become points. For "10+5", 100 becomes 90, then 85.5, so DESCUPORC is 14.5.
            while (!string.IsNullOrEmpty(Lista)) {                                       
                decimal vDto = FuncionesComunes.NNDecimal(FuncionesComunes.Val(FuncionesComunes.ExtractValor(ref Lista, "+").Replace(",", ".")));
                Nro = Nro * (1 - vDto / 100);
            }
            row["DESCUPORC"] = 100 - Nro;

            // The helper methods called below take no arguments, so they report state left by the
            // GetDtos_Clientes call above and must stay after it. Each offer column is filled only
            // if the table has it.
            if (row.Table.Columns.Contains("idOfertas")) {
                row["idOfertas"] = VentasHelper.idDescuentosObtenidos();
            }

            if (row.Table.Columns.Contains("idtiposOfertas")) {
                row["idtiposOfertas"] = VentasHelper.idTiposDescuentosObtenidos();
            }

            if (row.Table.Columns.Contains("NoOfertas")) {
                row["NoOfertas"] = VentasHelper.ObtenerNombresOfertas();
            }
            if (row.Table.Columns.Contains("ofertaColor")) {
                row["ofertaColor"] = VentasHelper.ObtenerColorOferta();
            }
            
        }

        public short CentroDeCostoGral;
    }    
}
