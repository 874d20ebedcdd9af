namespace QuataTia.DTOs.Agenda;

public class AgendaAccionRequestDTO
{
    public AgendaAccion Accion { get; set; }
    public string Duracion { get; set; } = string.Empty;
    public DateTime? Hasta { get; set; }
    public string Texto { get; set; } = string.Empty;
}
