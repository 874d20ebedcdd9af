/*
 * Request fields: Condicion, Fecha, Numero, TipoComprobante, and an Importe held as an int rather
 * than a decimal.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosCertificadoPedidoDTO
{
    public string Condicion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public int Importe { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string TipoComprobante { get; set; } = string.Empty;
}
