/*
 * CodigoArticulo starts null; Neto is an int and Total is a decimal.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class RechazoGastoDTO
{
    public string? CodigoArticulo { get; set; }
    public int Neto { get; set; }
    public decimal Total { get; set; }
}
