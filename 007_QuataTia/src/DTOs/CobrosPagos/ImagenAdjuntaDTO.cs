/*
 * Attached image with Base64 data, a ContentType and a separate MimeType, a file name, Orden,
 * PkImagen and RutaTemporal; nothing here keeps ContentType and MimeType equal.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ImagenAdjuntaDTO
{
    public string Base64 { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;
    public int Orden { get; set; }
    public int PkImagen { get; set; }
    public string RutaTemporal { get; set; } = string.Empty;
}
