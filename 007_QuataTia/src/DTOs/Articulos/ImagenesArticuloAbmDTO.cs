namespace QuataTia.DTOs.Articulos;

public class ImagenesArticuloAbmDTO
{
    public bool Imagenes { get; set; }
    public string Tipos { get; set; } = string.Empty;
}
