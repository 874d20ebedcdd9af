/*
 * Groups reconciliation rows into Difieren, FaltanEnArca and FaltanEnSabio lists with per-side
 * counts. CantidadCoinciden is a decimal, while CantidadArca and CantidadSabio are ints.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class ConciliacionArcaResultadoDTO : ResponseModelDTO
{
    public int CantidadArca { get; set; }
    public decimal CantidadCoinciden { get; set; }
    public int CantidadSabio { get; set; }
    public List<ConciliacionArcaFilaDTO> Difieren { get; set; } = new();
    public List<ConciliacionArcaFilaDTO> FaltanEnArca { get; set; } = new();
    public List<ConciliacionArcaFilaDTO> FaltanEnSabio { get; set; } = new();
}
