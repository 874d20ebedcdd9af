/*
 * Input to the percepcion calculation: the comprobante code, account, date and rate, the Descuento
 * and PordesGeneral values, the EsCompras and NoDiscriminaIva flags, an optional delivery
 * locality, and the lines.
 */
namespace QuataTia.DTOs.ComprobantesCon;

public class CalcularPercepcionesRequest
{
    public string CodigoComprobante { get; set; } = string.Empty;
    public int Cuenta { get; set; }
    public decimal Descuento { get; set; }
    public bool EsCompras { get; set; }
    public DateTime Fecha { get; set; }
    public List<CalcularPercepcionesLineaDTO> Lineas { get; set; } = new();
    public int? LocalidadEntrega { get; set; }
    public bool NoDiscriminaIva { get; set; }
    public decimal PordesGeneral { get; set; }
    public decimal Tasa { get; set; }
}
