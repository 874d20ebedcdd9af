/*
 * The outcome of an action, on top of ResponseModelDTO: a count and a message text.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteAccionResponseDTO : ResponseModelDTO
{
    public int Cantidad { get; set; }
    public string Mensaje { get; set; } = string.Empty;
}
