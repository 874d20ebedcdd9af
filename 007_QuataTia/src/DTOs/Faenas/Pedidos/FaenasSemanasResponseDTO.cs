/*
 * Combines week rows, the quality lookup and BocasAlta entries. SemanaVigente defaults to 0 and
 * PuedeGrabar to false when nothing sets them.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenasSemanasResponseDTO : ResponseModelDTO
{
    public List<FaenaSemanaBocaMediasDTO> BocasAlta { get; set; } = new();
    public List<PedidoCalidadDTO> Calidades { get; set; } = new();
    public bool PuedeGrabar { get; set; }
    public int SemanaVigente { get; set; }
    public List<FaenaSemanaDTO> Semanas { get; set; } = new();
}
