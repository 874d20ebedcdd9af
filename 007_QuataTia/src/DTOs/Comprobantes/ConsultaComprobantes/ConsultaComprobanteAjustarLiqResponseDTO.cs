/*
 * The AjustarLiq result on top of ResponseModelDTO: a message, a validation detail, a PDF as a
 * Base64 string, and RequiereConfirmacion, the counterpart of the request's Confirmar flag.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteAjustarLiqResponseDTO : ResponseModelDTO
{
    public string DetalleValidacion { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public string PdfBase64 { get; set; } = string.Empty;
    public bool RequiereConfirmacion { get; set; }
}
