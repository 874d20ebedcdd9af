/*
 * The Friar action result on top of ResponseModelDTO: a message and a Texto1 string.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteFriarResponseDTO : ResponseModelDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public string Texto1 { get; set; } = string.Empty;
}
