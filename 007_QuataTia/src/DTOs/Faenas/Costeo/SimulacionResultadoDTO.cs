/*
 * Holds the output of a simulation: kilos at each stage, importes per concept, costs per kilo of
 * canal, gancho and noble, Medias and RendimientoNoble.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionResultadoDTO
{
    public decimal CostoKgCanal { get; set; }
    public decimal CostoKgGancho { get; set; }
    public decimal CostoKgNoble { get; set; }
    public decimal ImporteCuarteo { get; set; }
    public decimal ImporteFletePrimario { get; set; }
    public decimal ImporteHacienda { get; set; }
    public decimal ImporteProduccion { get; set; }
    /// <summary>
    /// Stored, not summed from the other importes here, so it matches them only if whoever fills it
    /// keeps them so.
    /// </summary>
    public decimal ImporteTotal { get; set; }
    public decimal KgCanal { get; set; }
    public decimal KgCuarteado { get; set; }
    public decimal KgNoble { get; set; }
    public decimal KgPie { get; set; }
    public decimal Medias { get; set; }
    public decimal RendimientoNoble { get; set; }
}
