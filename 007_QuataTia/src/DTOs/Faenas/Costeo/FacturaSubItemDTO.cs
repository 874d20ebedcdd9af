/*
 * One factura sub-item with Numero, Concepto, Descripcion and a decimal Importe.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class FacturaSubItemDTO
{
    public string Concepto { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal Importe { get; set; }
    public int Numero { get; set; }
}
