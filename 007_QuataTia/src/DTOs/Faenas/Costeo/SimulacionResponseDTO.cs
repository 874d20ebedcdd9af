/*
 * Extends ResponseModelDTO with the saved Simulaciones, a Sugerido parameter set that is null
 * until assigned, and FaenasHistorial.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionResponseDTO : ResponseModelDTO
{
    public int FaenasHistorial { get; set; }
    public List<SimulacionItemDTO> Simulaciones { get; set; } = [];
    public SimulacionParametrosDTO Sugerido { get; set; }
}
