/*
 * Response describing the result of an agenda action: outcome, change text, reminder timing and
 * recipient, affected items, suggested links, undo state, user and message.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaSelrovikTarjetaDTO : ResponseModelDTO
{
    public string Id { get; set; } = string.Empty;
    public AgendaSelrovikHecho Hecho { get; set; }

    public string? Cambio { get; set; }

    public int AvisoEnSegundos { get; set; }

    public string? AvisoA { get; set; }

    public List<AgendaItemDTO> Items { get; set; } = new();

    public List<AgendaVinculoItemDTO> Sugeridos { get; set; } = new();

    public bool PuedeDeshacer { get; set; }

    public bool Deshecho { get; set; }

    public int Usuario { get; set; }

    public string? Mensaje { get; set; }
}
