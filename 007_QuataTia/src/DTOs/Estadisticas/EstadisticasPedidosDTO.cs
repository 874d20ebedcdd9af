/*
 * Holds one period's order figures: a count, a decimal MontoTotal, the FechaDesde–FechaHasta range
 * and its Periodo string.
 */
namespace QuataTia.DTOs.Estadisticas;

public class EstadisticasPedidosDTO
{
    public int CantidadPedidos { get; set; }
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
    public decimal MontoTotal { get; set; }
    public string Periodo { get; set; } = string.Empty;
}
