/*
 * Holds a parameter set to be saved. The rate fields are nullable decimals, so any of them can be
 * absent, while VigenteDesde is a plain DateTime and always carries a value.
 */
using QuataTia.Calculators.Faenas;

namespace QuataTia.DTOs.Faenas.Parametros;

public class ParametroGuardarRequestDTO
{
    public string BaseCuarteo { get; set; } = string.Empty;
    /// <summary>
    /// CompraPie and ManoObra have no initializer, so each stays null unless the caller supplies
    /// it.
    /// </summary>
    public FaenaCompraPieDTO CompraPie { get; set; }
    public decimal? FleteBase { get; set; }
    public decimal? FleteKm { get; set; }
    public decimal? Kilometros { get; set; }
    public FaenaManoObraDTO ManoObra { get; set; }
    public string ModoCompra { get; set; } = string.Empty;
    public string Obsolmedornes { get; set; } = string.Empty;
    public decimal? TarifaCuarteo { get; set; }
    public decimal? TipoCambio { get; set; }
    public List<FaenaTramoTipificacionDTO> TramosTipificacion { get; set; } = new();
    public DateTime VigenteDesde { get; set; }
}
