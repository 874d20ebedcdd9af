/*
 * Holds one row with decimal amounts and text fields that start empty. Orden is a plain int with
 * no initializer, so rows that are never given an order all share 0.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaRenglonDTO
{
    public decimal AlicuotaIva { get; set; }
    public decimal Cantidad { get; set; }
    public string CodigoProveedor { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal DescuentoPorc { get; set; }
    public decimal ImporteNeto { get; set; }
    public int Orden { get; set; }
    public decimal PrecioUnitario { get; set; }
}
