using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteReimprimirResponseDTO : ResponseModelDTO
{
    public int ArchivoId { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;
    public string PdfBase64 { get; set; } = string.Empty;
}
