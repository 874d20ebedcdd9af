/*
 * Pairs an enabled flag with a count of pending entries, which is 0 by default.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaPendientesDTO
{
    public bool Habilitada { get; set; }
    public int Pendientes { get; set; }
}
