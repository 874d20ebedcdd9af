namespace QuataTia.DTOs.Agenda;

public class AgendaContactoDTO
{
    public List<AgendaItemDTO> Eventos { get; set; } = new();
    public bool Success { get; set; }
}
