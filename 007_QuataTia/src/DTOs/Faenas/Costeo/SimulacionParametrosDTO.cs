/*
 * Holds the inputs to a simulation: Cabezas, PesoPromedio, vivo and canal kilo prices, three merma
 * decimals, ModoCompra and a Parametros number. The calculate and save requests and the Sugerido
 * response use this type.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionParametrosDTO
{
    public int Cabezas { get; set; }
    public decimal MermaCuarteo { get; set; }
    public decimal MermaFaena { get; set; }
    public decimal MermaProduccion { get; set; }
    public string ModoCompra { get; set; } = string.Empty;
    public int Parametros { get; set; }
    public decimal PesoPromedio { get; set; }
    public decimal PrecioKgCanal { get; set; }
    public int PrecioKgVivo { get; set; }
}
