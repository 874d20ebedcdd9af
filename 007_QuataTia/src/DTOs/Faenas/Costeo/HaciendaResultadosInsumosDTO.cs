/*
 * Lists insumo Filas with three stored totals: Total, TotalConCare and TotalSinCare.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosInsumosDTO
{
    public List<HaciendaResultadosInsumoFilaDTO> Filas { get; set; } = new();
    public decimal Total { get; set; }
    public decimal TotalConCare { get; set; }
    public decimal TotalSinCare { get; set; }
}
