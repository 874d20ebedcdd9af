/*
 * Change to one article image: a new Nombre and a short Tipo.
 */
namespace QuataTia.DTOs.Articulos;

public class ImagenArticuloModificarDTO
{
    public string Nombre { get; set; } = string.Empty;
    public short Tipo { get; set; }
}
