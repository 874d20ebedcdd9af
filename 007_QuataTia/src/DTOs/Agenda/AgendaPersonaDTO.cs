/*
 * One participant with user and entry numbers, a done flag, a reply and attendance. Among its
 * texts, only Nombre starts non-null.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaPersonaDTO
{
    public bool Hecho { get; set; }
    public string? Mail { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Usuario { get; set; }
    public int Numero { get; set; }
    public string? Respuesta { get; set; }
    public AgendaAsistencia Asistencia { get; set; }
}
