namespace QuataTia.DTOs.Articulos;

/// <summary>Una imagen del artículo: su número (IMAGENES.NUMERO) y su tamaño en bytes.</summary>
public class ImagenArticuloDTO
{
    public int Id { get; set; }
    public long Size { get; set; }
}
