/*
 * One line of a comprobante detail. It carries item fields (quantity, code, cost, replacement
 * price) and accounting fields (CuentaAlfa, Debe, Haber), along with several amount variants per
 * line.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteDetalleRenglonDTO
{
    public int? ArtItem { get; set; }
    public decimal Cantidad { get; set; }
    public string? Codigo { get; set; }
    public string CuentaAlfa { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string Divisa { get; set; } = string.Empty;
    public decimal Haber { get; set; }
    /// <summary>
    /// Importe2 and ArtItem are nullable; every other amount here defaults to zero, including Debe
    /// and Haber, which are nullable in ComprobanteAsientoLineaDTO.
    /// </summary>
    public decimal? Importe2 { get; set; }
    public decimal Monto { get; set; }
    public decimal MontoDivisaLinea { get; set; }
    public decimal Montolinea { get; set; }
    public decimal Montolineafin { get; set; }
    public int NumeroLinea { get; set; }
    public string Observ { get; set; } = string.Empty;
    public decimal Pcosto { get; set; }
    public decimal PrecioReposicion { get; set; }
}
