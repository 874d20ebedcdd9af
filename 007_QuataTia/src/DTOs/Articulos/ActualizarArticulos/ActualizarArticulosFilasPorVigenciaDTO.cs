namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

/// <summary>
/// How many of the filtered articles have Fecha as their latest valid date in the price list.
/// </summary>
public class ActualizarArticulosFilasPorVigenciaDTO
{
    public DateTime Fecha { get; set; }
    public int Cantidad { get; set; }
}
