/*
 * Holds the Cuarteo part of HaciendaResultadosDTO as flat stored decimals: ingreso, egreso and
 * per-piece kilos, merma in kilos and percent, FleteEntrega, MoTotal, SumaPct and Total.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosCuarteoDTO
{
    public decimal FleteEntrega { get; set; }
    public decimal KgCare { get; set; }
    public decimal KgCortito { get; set; }
    public decimal KgCostillar { get; set; }
    public decimal KgEgreso { get; set; }
    public decimal KgGondola { get; set; }
    public decimal KgIngreso { get; set; }
    public decimal KgPierna { get; set; }
    public decimal KgPost { get; set; }
    public decimal MermaKg { get; set; }
    public decimal MermaPct { get; set; }
    public decimal MoTotal { get; set; }
    public decimal SumaPct { get; set; }
    public decimal Total { get; set; }
}
