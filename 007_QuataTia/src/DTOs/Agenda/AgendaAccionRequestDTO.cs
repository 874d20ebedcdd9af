/*
 * Request carrying an action, an optional duration and end time, and a Texto that starts empty.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaAccionRequestDTO
{
    public AgendaAccion Accion { get; set; }
    public int? Duracion { get; set; }
    public DateTime? Hasta { get; set; }
    public string Texto { get; set; } = string.Empty;
}
