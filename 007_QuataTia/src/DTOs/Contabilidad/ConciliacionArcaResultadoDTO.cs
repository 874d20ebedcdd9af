using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class ConciliacionArcaResultadoDTO : ResponseModelDTO
{
    public int CantidadArca { get; set; }
    public decimal CantidadCoinciden { get; set; }
    public int CantidadSabio { get; set; }
    public List<object> Difieren { get; set; } = new();
    public List<object> FaltanEnArca { get; set; } = new();
    public List<object> FaltanEnSabio { get; set; } = new();
}
