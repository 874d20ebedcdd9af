/*
 * Saves an image for a comprobante as a Base64 string with an optional name. NumeroImagen is
 * nullable, so a request can omit the image number.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteImagenGuardarRequestDTO
{
    public int Asient { get; set; }
    public string ImagenBase64 { get; set; } = string.Empty;
    public string? Nombre { get; set; }
    public int? NumeroImagen { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
