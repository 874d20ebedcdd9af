namespace QuataTia.DTOs.Agenda;

public class AgendaContactoDTO
{
    public string Eventos { get; set; } = string.Empty;
    public bool Success { get; set; }
}
