/*
 * Describes one reconciliation row keyed by Comprobante, Cae and Cuit, with Fecha, Contraparte and
 * Detalle. It sets TotalArca beside TotalSabio and adds an overall Total.
 */
namespace QuataTia.DTOs.Contabilidad;

public class ConciliacionArcaFilaDTO
{
    public string Cae { get; set; } = string.Empty;
    public string Comprobante { get; set; } = string.Empty;
    public string Contraparte { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public string Detalle { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Total { get; set; }
    public decimal TotalArca { get; set; }
    public decimal TotalSabio { get; set; }
}
