/*
 * Holds the account listing items with a decimal Total.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentasListadoResponseDTO : ResponseModelDTO
{
    public List<PlanCuentaItemDTO> Items { get; set; } = new();
    public decimal Total { get; set; }
}
