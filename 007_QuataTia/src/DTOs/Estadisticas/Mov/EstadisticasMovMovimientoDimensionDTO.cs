/*
 * One movement entry with Detalle, a Fecha kept as a string, and a decimal Monto.
 */
namespace QuataTia.DTOs.Estadisticas.Mov;

public class EstadisticasMovMovimientoDimensionDTO
{
    public string Detalle { get; set; } = string.Empty;
    public string Fecha { get; set; } = string.Empty;
    public decimal Monto { get; set; }
}
