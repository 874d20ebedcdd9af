/*
 * Splits weekly stock rows into Articulos and Colgadas, both lists of StockSemanalFilaDTO, with
 * Advertencias and an Editable flag. Semana is null until set.
 */
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Planificacion;

public class StockSemanalResponseDTO : ResponseModelDTO
{
    public List<string> Advertencias { get; set; } = new();
    public List<StockSemanalFilaDTO> Articulos { get; set; } = new();
    public List<StockSemanalFilaDTO> Colgadas { get; set; } = new();
    public bool Editable { get; set; }
    public FaenaSemanaDTO Semana { get; set; }
}
