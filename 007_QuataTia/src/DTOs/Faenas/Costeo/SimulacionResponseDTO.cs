using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionResponseDTO : ResponseModelDTO
{
    public int FaenasHistorial { get; set; }
    public string Simulaciones { get; set; } = string.Empty;
    public SimulacionParametrosDTO Sugerido { get; set; }
}
