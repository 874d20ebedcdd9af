/*
 * Totals of a reduce run: how many images were reduced and the total bytes before and after.
 */
namespace QuataTia.DTOs.Articulos;

public class ImagenesReducirDTO
{
    public int BytesAntes { get; set; }
    public int BytesDespues { get; set; }
    public int Reducidas { get; set; }
}
