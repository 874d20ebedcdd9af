/*
 * Carries one line as article code, quantity, price, subtotal, SKU, name and an optional photo;
 * Subtotal is a stored value, not computed from Cantidad and Precio.
 */
namespace QuataTia.DTOs.Tiendanube;

public class TiendanubePedidoRenglonDTO
{
    public string ArticuloErp { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public string? Foto { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public decimal Precio { get; set; }
    public string Sku { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
}
