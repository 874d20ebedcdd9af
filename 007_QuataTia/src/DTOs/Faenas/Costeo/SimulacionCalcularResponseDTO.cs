/*
 * Extends ResponseModelDTO with a Resultado that is null until assigned.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionCalcularResponseDTO : ResponseModelDTO
{
    public SimulacionResultadoDTO Resultado { get; set; }
}
