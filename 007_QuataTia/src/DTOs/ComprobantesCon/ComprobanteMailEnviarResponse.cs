/*
 * The mail send result on top of ResponseModelDTO, with a message text.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.ComprobantesCon;

public class ComprobanteMailEnviarResponse : ResponseModelDTO
{
    public string Mensaje { get; set; } = string.Empty;
}
