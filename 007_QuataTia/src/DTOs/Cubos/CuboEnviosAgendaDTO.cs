/*
 * Extends ResponseModelDTO with a list of scheduled send items and an edit-permission flag.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboEnviosAgendaDTO : ResponseModelDTO
{
    public List<CuboEnvioAgendaItemDTO> Envios { get; set; } = new();
    public bool PuedeEditar { get; set; }
}
