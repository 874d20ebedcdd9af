/*
 * Response with mail settings tied to one AgendaId: boolean switches, texts that start empty, an
 * Aviso that stays null when absent, and an Opciones list that starts empty. Because AgendaId is
 * an int, it reads 0 if never set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda;

public class AgendaMailsDTO : ResponseModelDTO
{
    public bool ActividadCorreoMail { get; set; }
    public string ActividadesEstadoMail { get; set; } = string.Empty;
    public string ActividadesHorasMail { get; set; } = string.Empty;
    public int AgendaId { get; set; }
    public bool AumentarHorasMail { get; set; }
    public string? Aviso { get; set; }
    public List<AgendaMailOpcionDTO> Opciones { get; set; } = new();
    public bool PrioridadCorreoMail { get; set; }
    public string PrioridadMail { get; set; } = string.Empty;
}
