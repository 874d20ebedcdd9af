/*
 * Carries the new state code as a short and optional Obsolmedorn text.
 */
namespace QuataTia.DTOs.Repartos;

public class ActualizarEstadoRepartoRequestDTO
{
    public short NuevoEstado { get; set; }
    public string Obsolmedorn { get; set; }
}
