namespace QuataTia.DTOs.Articulos;

public class ImagenArticuloDTO
{
}
