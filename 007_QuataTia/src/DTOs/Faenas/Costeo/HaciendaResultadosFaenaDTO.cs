/*
 * Holds the Faena part of HaciendaResultadosDTO: CostoCompra, CostoFaenaCiclo1, two fletes,
 * CostoKgGancho and CostoKgGondola, KgPromedioMedia, Rendimiento and TotalGancho as decimals, and
 * Medias as a count.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class HaciendaResultadosFaenaDTO
{
    public decimal CostoCompra { get; set; }
    public decimal CostoFaenaCiclo1 { get; set; }
    public decimal CostoKgGancho { get; set; }
    public decimal CostoKgGondola { get; set; }
    public decimal FleteEntregaFaena { get; set; }
    public decimal FletePrimario { get; set; }
    public decimal KgPromedioMedia { get; set; }
    public int Medias { get; set; }
    public decimal Rendimiento { get; set; }
    public decimal TotalGancho { get; set; }
}
