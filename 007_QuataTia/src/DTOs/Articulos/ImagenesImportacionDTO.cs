/*
 * Import summary: a count of imported images and two string lists, NoSonImagen and SinArticulo.
 */
namespace QuataTia.DTOs.Articulos;

public class ImagenesImportacionDTO
{
    public int Importadas { get; set; }
    public List<string> NoSonImagen { get; set; } = new();
    public List<string> SinArticulo { get; set; } = new();
}
