/*
 * Extends ResponseModelDTO with a file returned as Base64 text, its content type and file name,
 * all starting as empty strings.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboArchivoDTO : ResponseModelDTO
{
    public string ContenidoBase64 { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;
}
