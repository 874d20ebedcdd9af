/*
 * The reprint result on top of ResponseModelDTO: the PDF as Base64, a file name, an ArchivoId and
 * a message.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteReimprimirResponseDTO : ResponseModelDTO
{
    public string ArchivoId { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;
    public string PdfBase64 { get; set; } = string.Empty;
}
