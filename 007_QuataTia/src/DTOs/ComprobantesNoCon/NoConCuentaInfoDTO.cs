/*
 * Gathers account details for a non-accounting voucher: address parts, tax condition, CUIT and
 * document data, balance and account limit, the assigned seller, payment-term discount data,
 * disabled status with its cause, maximum overdue days, and pending cheques and orders.
 */
namespace QuataTia.DTOs.ComprobantesNoCon
{
    public class NoConCuentaInfoDTO
    {
        public string DomicilioCompleto { get; set; } = string.Empty;
        public string CondicionIva { get; set; } = string.Empty;
        public string Domicilio { get; set; } = string.Empty;
        public string Localidad { get; set; } = string.Empty;
        public decimal Saldo { get; set; }
        public decimal LimiteCuenta { get; set; }
        public string CondIva { get; set; } = string.Empty;
        public bool EsConsumidorFinal { get; set; }
        public string Cuit { get; set; } = string.Empty;
        public int Numer1 { get; set; }
        public int Numer2 { get; set; }
        public string TipoDocumento { get; set; } = string.Empty;
        public string ObsolmedornCuenta { get; set; } = string.Empty;
        public short Vended { get; set; }
        /// <summary>
        /// DiscriminaIva is the only flag here that starts true. EsConsumidorFinal and
        /// Deshabilitada start false.
        /// </summary>
        public bool DiscriminaIva { get; set; } = true;
        public string NombreVendedor { get; set; } = string.Empty;
        /// <summary>
        /// Both payment-term fields are nullable, so an absent term stays distinct from a zero
        /// discount or zero days.
        /// </summary>
        public decimal? PagoTerminoDescuento { get; set; }
        public int? PagoTerminoDiasHasta { get; set; }
        public bool Deshabilitada { get; set; }
        public string? CausaDeshabilitada { get; set; }
        public int MaxDiasVencidos { get; set; }
        public decimal ChequesPendientes { get; set; }
        public decimal PedidosPendientesDeFacturar { get; set; }
    }
}
