/*
 * Response carrying a list of AgendaItemDTO events, created empty so callers can loop over it
 * without a null check.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaContactoDTO : ResponseModelDTO
{
    public List<AgendaItemDTO> Eventos { get; set; } = new();
}
