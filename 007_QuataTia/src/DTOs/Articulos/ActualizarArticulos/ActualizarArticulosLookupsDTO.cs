/*
 * Response bundling the FiltroOpcionDTO choice lists, the Alicuotas values, IvaPorDefecto, the
 * Filtros configuration and the block settings. Every list and Filtros start non-null, so a caller
 * can bind them without null checks.
 */
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos.ActualizarArticulos;

public class ActualizarArticulosLookupsDTO : ResponseModelDTO
{
    public List<decimal> Alicuotas { get; set; } = new();
    public bool BloqueoActivo { get; set; }
    /// <summary>
    /// BloqueoDesde and BloqueoHasta are long numbers rather than DateTime values. This type only
    /// carries them.
    /// </summary>
    public long BloqueoDesde { get; set; }
    public long BloqueoHasta { get; set; }
    public bool BloqueoPideClave { get; set; }
    public FiltrosArticulosConfigDTO Filtros { get; set; } = new();
    public decimal IvaPorDefecto { get; set; }
    public List<FiltroOpcionDTO> Listas { get; set; } = new();
    public List<FiltroOpcionDTO> Monedas { get; set; } = new();
    public List<FiltroOpcionDTO> Perfiles { get; set; } = new();
    public List<FiltroOpcionDTO> Presentaciones { get; set; } = new();
    public List<FiltroOpcionDTO> Proveedores { get; set; } = new();
    public List<FiltroOpcionDTO> TiposMovimiento { get; set; } = new();
    public List<FiltroOpcionDTO> Ubicaciones { get; set; } = new();
    public List<FiltroOpcionDTO> Unidades { get; set; } = new();
}
