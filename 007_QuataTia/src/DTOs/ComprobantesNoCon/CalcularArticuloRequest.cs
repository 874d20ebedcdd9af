/*
 * Asks for one article's line to be computed for a voucher code and client. Cantidad defaults to
 * 1, and list, deposit, currency, date and rate are optional.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class CalcularArticuloRequest
{
    public required string CodigoComprobante { get; set; }
    public int NroCliente { get; set; }
    public required string CodigoArticulo { get; set; }
    public decimal Cantidad { get; set; } = decimal.One;
    public short? NroLista { get; set; }
    public short? NroDeposito { get; set; }
    public short? NroMoneda { get; set; }
    public DateTime? Fecha { get; set; }
    public decimal? Tasa { get; set; }
}
