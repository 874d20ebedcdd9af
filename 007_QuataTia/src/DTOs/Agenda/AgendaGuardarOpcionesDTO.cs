/*
 * Options made of a delay counted in seconds and two independent switches.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaGuardarOpcionesDTO
{
    public int DiferirAvisosSegundos { get; set; }
    public bool PorSelrovik { get; set; }
    public bool Silencioso { get; set; }
}
