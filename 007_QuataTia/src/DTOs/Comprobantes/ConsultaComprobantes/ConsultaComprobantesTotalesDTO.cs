/*
 * Groups aggregate figures for a voucher query: amount and balance totals, a count, profitability,
 * result and a weighted discount.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes
{
    public class ConsultaComprobantesTotalesDTO
    {
        public decimal MontoTotal { get; set; }
        public decimal SaldoTotal { get; set; }
        public int Cantidad { get; set; }
        public decimal Rentabilidad { get; set; }
        public decimal Resultado { get; set; }
        public decimal PorDescPonderado { get; set; }
    }
}
