/*
 * Request for an agenda action on the event with number Numero, carrying only the optional values
 * that action needs.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaSelrovikAccionRequestDTO
{
    public AgendaSelrovikAccion Accion { get; set; }
    public int Numero { get; set; }

    public DateTime? Hasta { get; set; }

    public string? Color { get; set; }

    public AgendaVinculoItemDTO? Vinculo { get; set; }

    public string? Link { get; set; }

    public string? Plataforma { get; set; }
}
