/*
 * Request that names one voucher by Cae, CuitEmisor, Fecha and Importe, with Numero, PuntoVenta
 * and TipoComprobante typed as long.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosConstatarRequestDTO
{
    public string Cae { get; set; } = string.Empty;
    public string CuitEmisor { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Importe { get; set; }
    public long Numero { get; set; }
    public long PuntoVenta { get; set; }
    public long TipoComprobante { get; set; }
}
