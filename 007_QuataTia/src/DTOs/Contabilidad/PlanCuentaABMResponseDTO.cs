/*
 * Reports the result of a chart-of-accounts change, with a Mensaje and a list of Uso items.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentaABMResponseDTO : ResponseModelDTO
{
    public string Mensaje { get; set; } = string.Empty;
    public List<PlanCuentaUsoItemDTO> Uso { get; set; } = new();
}
