/*
 * Holds the Libro Diario filters: Ano and Mes integers alongside nullable FechaDesde and
 * FechaHasta, CentroCosto and Unineg, a HojaInicial page number, and switches for FinDeMes,
 * Resumido, PrefijarHaber, Reales and Presupuesto.
 */
namespace QuataTia.DTOs.Contabilidad;

public class LibroDiarioFiltrosDTO
{
    public int Ano { get; set; }
    public int CentroCosto { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public bool FinDeMes { get; set; }
    public int HojaInicial { get; set; }
    public int Mes { get; set; }
    public bool PrefijarHaber { get; set; }
    public bool Presupuesto { get; set; }
    public bool Reales { get; set; }
    public bool Resumido { get; set; }
    public int Unineg { get; set; }
}
