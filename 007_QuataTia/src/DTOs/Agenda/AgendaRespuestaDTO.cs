/*
 * Response returning Ok, a Mensaje, a list of Numeros and an optional Item. Item stays null unless
 * set, while Agenda, Mensaje and Numeros start empty.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaRespuestaDTO : ResponseModelDTO
{
    public string Agenda { get; set; } = string.Empty;
    public AgendaItemDTO? Item { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public List<int> Numeros { get; set; } = new();
    public bool Ok { get; set; }
}
