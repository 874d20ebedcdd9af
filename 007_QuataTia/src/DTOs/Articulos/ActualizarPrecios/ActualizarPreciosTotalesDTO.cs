/*
 * Totals made of a count and three decimal amounts, all 0 by default.
 */
namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosTotalesDTO
{
    public int Cantidad { get; set; }
    public decimal DiferenciaPorcentaje { get; set; }
    public decimal ValorActual { get; set; }
    public decimal ValorRestante { get; set; }
}
