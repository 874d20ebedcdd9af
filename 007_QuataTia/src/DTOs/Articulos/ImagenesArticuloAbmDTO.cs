/*
 * An article's image rows together with the image types to pick from.
 */
namespace QuataTia.DTOs.Articulos;

public class ImagenesArticuloAbmDTO
{
    public List<ImagenArticuloDetalleDTO> Imagenes { get; set; } = new();
    public List<ArticuloABMOpcionDTO> Tipos { get; set; } = new();
}
