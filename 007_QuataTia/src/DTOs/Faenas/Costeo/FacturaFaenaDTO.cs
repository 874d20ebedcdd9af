/*
 * Describes one factura: Proveedor number and name, Tipo, NumeroFactura, a nullable Fecha,
 * ImporteTotal, Estado, Archivo and its SubItems breakdown.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FacturaFaenaDTO
{
    public int Numero { get; set; }
    public int Proveedor { get; set; }
    public string ProveedorNombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    /// <summary>
    /// Stored, not summed from SubItems, so the two stay aligned only if whoever fills them keeps
    /// them so.
    /// </summary>
    public decimal ImporteTotal { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Obsolmedornes { get; set; } = string.Empty;
    public string Archivo { get; set; } = string.Empty;
    public List<FacturaSubItemDTO> SubItems { get; set; } = new();
}
