/*
 * Holds usage items with an integer Total.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentaUsoResponseDTO : ResponseModelDTO
{
    public List<PlanCuentaUsoItemDTO> Items { get; set; } = new();
    public int Total { get; set; }
}
