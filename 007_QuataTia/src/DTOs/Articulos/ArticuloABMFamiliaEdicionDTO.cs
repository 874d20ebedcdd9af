/*
 * One family relation of an article as edited, used by the detail and card views.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMFamiliaEdicionDTO
{
    public short Codigo { get; set; }
    public string CodigoArticulo { get; set; } = string.Empty;
    /// <summary>
    /// Unlike Descripcion, Descri and DescriManual are nullable and may arrive absent.
    /// </summary>
    public string? Descri { get; set; }
    public string? DescriManual { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public short Orden { get; set; }
    public bool RelacionGenerada { get; set; }
    public short Tipo { get; set; }
}
