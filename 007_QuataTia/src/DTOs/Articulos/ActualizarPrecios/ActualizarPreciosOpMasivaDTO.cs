/*
 * One bulk operation: a Porcentaje plus the two flags EsUtilidad and PorCosto.
 */
namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosOpMasivaDTO
{
    public bool EsUtilidad { get; set; }
    public bool PorCosto { get; set; }
    public decimal Porcentaje { get; set; }
}
