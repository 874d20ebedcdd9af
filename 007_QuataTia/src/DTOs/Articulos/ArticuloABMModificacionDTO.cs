/*
 * Carries a single Articulo number as an int, which defaults to 0.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMModificacionDTO
{
    public int Articulo { get; set; }
}
