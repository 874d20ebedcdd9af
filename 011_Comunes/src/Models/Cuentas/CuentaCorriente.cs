/*
 * Models for accounts and their current-account statements. Cuenta is the full account record.
 * CuentaCorriente is a summary row for one account. MovimientoCtaCte is one movement with its
 * related detail lists. CuentaCorrienteFilter holds the account, the date range and the
 * pending-only choice. Attributes such as Display, EsVisible, Link and Finder attach metadata to
 * properties; none of the classes holds any logic.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models.Cuentas
{
    /// <summary>
    /// Its DateTime properties are not nullable, so a record whose date was never set holds
    /// DateTime.MinValue, unlike CuentaCorriente.FecVen, which can be null.
    /// </summary>
    public class Cuenta
    {
        public int NUMINT { get; set; }
        public short TIPO { get; set; }
        public int NUMERO { get; set; }
        public string NOMBRE { get; set; }
        public string DENOMI { get; set; }
        public string DOMICI { get; set; }
        public string BARRIO { get; set; }
        public int LOCALI { get; set; }
        public string CODPOS { get; set; }
        public string TELEFO { get; set; }
        public string FAX { get; set; }
        public string MOVIL { get; set; }
        public string MAIL { get; set; }
        public string WWW { get; set; }
        public short ZONA { get; set; }
        public string REPRES { get; set; }
        public short ACTIVI { get; set; }
        public short IDENTI { get; set; }
        public string CUIT { get; set; }
        public short REGIVA { get; set; }
        public short REGIBR { get; set; }
        public short REGGAN { get; set; }
        public string INGBRU { get; set; }
        public DateTime FECALT { get; set; }
        public string OBSERV { get; set; }
        public short CATEGO { get; set; }
        public bool HABILI { get; set; }
        public string CAUSA { get; set; }
        public string TRANSP { get; set; }
        public int NROPRO { get; set; }
        public short CONGAN { get; set; }
        public string BANCO { get; set; }
        public string CBU { get; set; }
        public string RESPON { get; set; }
        public string PATH { get; set; }
        public DateTime FECNAC { get; set; }
        public decimal LIMCTA { get; set; }
        public decimal MONTO1 { get; set; }
        public decimal MONTO2 { get; set; }
        public short VENDED { get; set; }
        public string CUENTA { get; set; }
        public string NROCAI { get; set; }
        public DateTime FECCAI { get; set; }
        public int ALIIBR { get; set; }
        public string TEXTO1 { get; set; }
        public string TEXTO2 { get; set; }
        public int NUMER1 { get; set; }
        public int NUMER2 { get; set; }
        public DateTime FECHA1 { get; set; }
        public DateTime FECHA2 { get; set; }
        public bool BOOLE1 { get; set; }
        public bool BOOLE2 { get; set; }
        public short MONEDA { get; set; }
        public int WOOID { get; set; }
        public short PERMISO { get; set; }
        public string PASSWD { get; set; }
        public DateTime ACTIVO { get; set; }
        public bool NOPERC { get; set; }
    }
    /// <summary>
    /// The first ten properties, Ctacte through Saldo, carry both EsVisible and a Display label.
    /// The ones after Saldo carry neither attribute and are plain data kept with the row.
    /// </summary>
    public class CuentaCorriente
    {
        [EsVisible]
        [Display(Name = "Número")]
        public string Ctacte { get; set; }
        [EsVisible]
        [Display(Name = "Nombre")]
        public string Nombre { get; set; }
        [EsVisible]
        [Display(Name = "CUIT")]
        public string Cuit { get; set; }
        [EsVisible]
        [Display(Name = "Tipo")]
        public string Tipo_Cuenta { get; set; }
        [EsVisible]
        [Display(Name = "Teléfono")]
        public string Telefo { get; set; }
        [EsVisible]
        [Display(Name = "Localidad")]
        public string NomLoc { get; set; }
        [EsVisible]
        [Display(Name = "Representante")]
        public string Repres { get; set; }
        [EsVisible]
        [Display(Name = "Categoría")]
        public string Catego { get; set; }
        /// <summary>
        /// Labelled Desde even though the property is named FecVen. It is nullable, so an account
        /// with no date keeps null instead of DateTime.MinValue.
        /// </summary>
        [EsVisible]
        [Display(Name = "Desde")]
        public DateTime? FecVen { get; set; }
        [EsVisible]
        [Display(Name = "Saldo")]
        public decimal Saldo { get; set; }
        public decimal LimiteCuenta { get; set; }
        public bool Habilitado { get; set; }
        public string Nomven { get; set; }
        public string NomPro { get; set; }
        public string NomLar { get; set; }
        public int Dias { get; set; }
        public string Primar { get; set; }
        public decimal Neto { get; set; }
        public string Obsolmedornes { get; set; }
        public string NomCat { get; set; }
    }

    /// <summary>
    /// In this class EsVisible marks Fecha, Concepto, comprobantePDF, Dias, Debe, Haber and Saldo.
    /// Asiento, Cuenta, Nombre, Obsolmedorn, Tasa and Neto have a Display label only.
    /// </summary>
    public class MovimientoCtaCte
    {
        [Display(Name = "Asiento")]
        public int Asiento { get; set; }
        [Display(Name = "Cuenta")]
        public int Cuenta { get; set; }
        [Display(Name = "Nombre")]
        public string Nombre { get; set; }
        [EsVisible]
        [Display(Name = "Fecha")]
        public DateTime Fecha { get; set; }
        [EsVisible]
        [Display(Name = "Concepto")]
        public string Concepto { get; set; }
        /// <summary>
        /// This property has no Display name. Link sets it up as text only and not as a button,
        /// with the id DescargarComprobante, a download tooltip and print-icon CSS classes.
        /// </summary>
        [EsVisible]
        [Link(SoloTexto = true, ModoBoton = false, idButton = "DescargarComprobante", ToolTip = "Descargar Comprobante", StyleCss = "e-icons e-print")]
        public string comprobantePDF { get; set; }
        [EsVisible]
        [Display(Name = "Días")]
        public int Dias { get; set; }
        [EsVisible]
        [Display(Name = "Debe")]
        public decimal Debe { get; set; }
        [EsVisible]
        [Display(Name = "Haber")]
        public decimal Haber { get; set; }
        [EsVisible]
        [Display(Name = "Saldo")]
        public decimal Saldo { get; set; }
        [Display(Name = "Observación")]
        public string Obsolmedorn { get; set; }
        [Display(Name = "Tasa")]
        public decimal Tasa { get; set; }
        [Display(Name = "Neto")]
        public decimal Neto { get; set; }
        /// <summary>
        /// Nullable, so a movement with no due date holds null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? Vencimiento { get; set; }
        /// <summary>Saldo pendiente del comprobante (SALTOT de CTACTE).</summary>
        public decimal TotalConsolidado { get; set; }
        public short TipoMov { get; set; }
        public int Recibo { get; set; }
        public string CentroCostro { get; set; }
        public bool Cancelado { get; set; }
        public short TipoPago { get; set; }
        public decimal MontoPago { get; set; }
        public short Moneda { get; set; }
        /// <summary>
        /// None of the detail lists has an initializer, so each is null until filled; code that
        /// reads them has to check for null before iterating.
        /// </summary>
        public List<ItemCtaCte> Items { get; set; }
        public List<ReciboCtaCte> Recibos { get; set; }
        public List<ContaReasig> Reasignaciones { get; set; }
        public List<AdjuntoDto> Adjuntos { get; set; }
        public List<Voucher> Vouchers { get; set; }
        public List<Cheque> Cheques { get; set; }
    }
    /// <summary>
    /// Defaults select the month up to the moment of construction and only pending items, while
    /// Cuenta starts at 0. AddMonths clamps to the last valid day, so a filter built on the 31st of
    /// a month whose previous month has 30 days starts on the 30th.
    /// </summary>
    public class CuentaCorrienteFilter
    {
        [Display(Name = "Cuenta")]
        [Finder]
        public int Cuenta { get; set; }

        [Display(Name = "Desde")]
        public DateTime FechaDesde { get; set; } = DateTime.Now.AddMonths(-1);
        [Display(Name = "Hasta")]
        public DateTime FechaHasta { get; set; } = DateTime.Now;
        /// <summary>
        /// Defaults to true, so an untouched filter asks for pending items only.
        /// </summary>
        [Display(Name = "Solo Pendientes")]
        public bool SoloPendientes { get; set; } = true;
    }
}
