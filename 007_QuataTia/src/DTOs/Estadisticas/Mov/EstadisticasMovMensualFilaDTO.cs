/*
 * One row of a monthly table: Nombre, a string Numero, per-month decimals in ValoresPorMes and a
 * separately stored Total.
 */
namespace QuataTia.DTOs.Estadisticas.Mov;

public class EstadisticasMovMensualFilaDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Numero { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public Dictionary<string, decimal> ValoresPorMes { get; set; } = new();
}
