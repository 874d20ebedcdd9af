/*
 * Image reply with Base64 content, MIME type, file name and message; it carries its own Success
 * flag, which defaults to true.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMImagenResponseDTO
{
    public string ImagenBase64 { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string MimeType { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;
    public bool Success { get; set; } = true;
}
