/*
 * Discount type row; Engrupo is a nullable bool, so it can be true, false or unset.
 */
namespace QuataTia.DTOs.Stock;

public class TipoDescuentoDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public bool? Engrupo { get; set; }
}
