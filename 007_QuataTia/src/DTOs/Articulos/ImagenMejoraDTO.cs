/*
 * Before and after dimensions and byte sizes of an image change, with an Aplicada flag and an
 * optional VistaPrevia string.
 */
namespace QuataTia.DTOs.Articulos;

public class ImagenMejoraDTO
{
    public int AltoAntes { get; set; }
    public int AltoDespues { get; set; }
    public int AnchoAntes { get; set; }
    public int AnchoDespues { get; set; }
    public bool Aplicada { get; set; }
    public int BytesAntes { get; set; }
    public int BytesDespues { get; set; }
    public string? VistaPrevia { get; set; }
}
