/*
 * Describes the header of a non-accounting voucher: identification, dates, account, currency and
 * rate, net, tax and discount amounts, free texts, transport references and totals. Moneda,
 * Lispre, Deposi and Cencos default to 1 and Tasa to one, so a header built without them still has
 * these starting values. The trailing nullable fields (Saldo, ChequesPendientes,
 * PedidosPendientes, LimiteCuentaSuperado, LimiteCta) stay null until something fills them, so an
 * absent figure can be told apart from zero. TalonarioGrabado reuses the combo item type from the
 * ComprobantesCon namespace.
 */
using QuataTia.DTOs.ComprobantesCon;

namespace QuataTia.DTOs.ComprobantesNoCon
{
    public class CabeceraComprobanteNoContableDTO
    {
        /// <summary>
        /// The required modifier means every object initializer must set Compro, or the code does
        /// not compile.
        /// </summary>
        public required string Compro { get; set; }
        public int Numint { get; set; }
        public string? Nrocom { get; set; }
        public string? NrocomPrevisto { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime? Fecven { get; set; }
        public int Ctacte { get; set; }
        public short Moneda { get; set; } = 1;
        public decimal Tasa { get; set; } = decimal.One;
        public decimal Neto1 { get; set; }
        public decimal Neto2 { get; set; }
        public decimal Nograb { get; set; }
        public decimal Iva1 { get; set; }
        public decimal Iva2 { get; set; }
        public decimal Descue { get; set; }
        public decimal Impint { get; set; }
        public decimal Alicu1 { get; set; }
        public decimal Alicu2 { get; set; }
        public decimal Pordes { get; set; }
        public string? Strdes { get; set; }
        public short Lispre { get; set; } = 1;
        public short Deposi { get; set; } = 1;
        public string? Texto1 { get; set; }
        public string? Texto2 { get; set; }
        public decimal Canti1 { get; set; }
        public decimal Canti2 { get; set; }
        public int? DomicilioCuenta { get; set; }
        public int? Obra { get; set; }
        public short Cencos { get; set; } = 1;
        public decimal Rentabilidad { get; set; }
        public short Vended { get; set; }
        public string? NroDespacho { get; set; }
        public short Estado { get; set; }
        public string? Observ { get; set; }
        public string? Atenci { get; set; }
        public string? Titula { get; set; }
        public int? Transporte { get; set; }
        public short? Chofer { get; set; }
        public short? Vehiculo { get; set; }
        public decimal Total { get; set; }
        public decimal Retiva { get; set; }
        public decimal Retdgr { get; set; }
        public decimal Retgan { get; set; }
        public int CantidadLineas { get; set; }
        /// <summary>
        /// Null until assigned; the other header fields do not depend on it.
        /// </summary>
        public TalonarioComboItemDTO? TalonarioGrabado { get; set; }
        public decimal? Saldo { get; set; }
        public decimal? ChequesPendientes { get; set; }
        public decimal? PedidosPendientes { get; set; }
        public bool? LimiteCuentaSuperado { get; set; }
        public decimal? LimiteCta { get; set; }
    }
}
