/*
 * One mail choice with Mail, Nombre and a free-text Tipo, all starting empty.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaMailOpcionDTO
{
    public string Mail { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
}
