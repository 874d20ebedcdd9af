/*
 * Extends ResponseModelDTO with the saved send, a message, a mail notice and whether the caller
 * may edit; Envio has no initializer and starts null.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboEnvioRespuestaDTO : ResponseModelDTO
{
    public string AvisoMail { get; set; } = string.Empty;
    public CuboEnvioDTO Envio { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public bool PuedeEditar { get; set; }
}
