/*
 * The result of an image query. It holds a single image (Base64, MIME type, number) plus the full
 * Imagenes list, with TieneImagen and PuedeGestionar flags.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteImagenResponseDTO
{
    public string ImagenBase64 { get; set; } = string.Empty;
    public List<ConsultaComprobanteImagenItemDTO> Imagenes { get; set; } = new();
    public string MimeType { get; set; } = string.Empty;
    public int NumeroImagen { get; set; }
    public bool PuedeGestionar { get; set; }
    public bool TieneImagen { get; set; }
}
