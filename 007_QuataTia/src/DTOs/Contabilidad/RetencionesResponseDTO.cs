/*
 * Extends ResponseModelDTO with the withholding rows plus gross and withheld totals; the row list
 * starts empty, not null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class RetencionesResponseDTO : ResponseModelDTO
{
    public List<RetencionFilaDTO> Filas { get; set; } = new();
    public decimal TotalBruto { get; set; }
    public decimal TotalRetenido { get; set; }
}
