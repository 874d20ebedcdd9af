/*
 * Holds perceptions report rows with TotalGanancias, TotalIibb and TotalIva sums.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class PercepcionesResponseDTO : ResponseModelDTO
{
    public List<PercepcionFilaDTO> Filas { get; set; } = new();
    public decimal TotalGanancias { get; set; }
    public decimal TotalIibb { get; set; }
    public decimal TotalIva { get; set; }
}
