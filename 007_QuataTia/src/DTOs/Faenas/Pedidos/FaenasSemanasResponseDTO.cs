using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenasSemanasResponseDTO : ResponseModelDTO
{
    public string BocasAlta { get; set; } = string.Empty;
    public string Calidades { get; set; } = string.Empty;
    public bool PuedeGrabar { get; set; }
    public bool SemanaVigente { get; set; }
    public List<FaenaSemanaDTO> Semanas { get; set; } = new();
}
