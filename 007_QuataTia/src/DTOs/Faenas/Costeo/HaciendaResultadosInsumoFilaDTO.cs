/*
 * One insumo row by Articulo and Cuarto with Cajas, CostoCaja, Lote, PorMedia and an EsCare flag;
 * these rows fill HaciendaResultadosInsumosDTO.Filas.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosInsumoFilaDTO
{
    public string Articulo { get; set; } = string.Empty;
    public int Cajas { get; set; }
    public decimal CostoCaja { get; set; }
    public string Cuarto { get; set; } = string.Empty;
    public bool EsCare { get; set; }
    public decimal Lote { get; set; }
    public decimal PorMedia { get; set; }
}
