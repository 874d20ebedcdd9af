/*
 * Wraps the Parametros of a simulation calculation, which is null until assigned.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionCalcularRequestDTO
{
    public SimulacionParametrosDTO Parametros { get; set; }
}
