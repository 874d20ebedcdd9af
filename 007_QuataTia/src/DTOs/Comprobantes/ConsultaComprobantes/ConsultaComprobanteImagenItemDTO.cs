/*
 * One stored image: its number, MIME type and Base64 content.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteImagenItemDTO
{
    public string ImagenBase64 { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public int NumeroImagen { get; set; }
}
