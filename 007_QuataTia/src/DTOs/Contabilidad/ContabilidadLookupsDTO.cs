/*
 * Bundles the CentrosCosto, Sucursales, TiposAsiento and UnidadesNegocio option lists of
 * FiltroOpcionDTO. Each list starts empty, so callers can add to it without a null check.
 */
using QuataTia.DTOs.Configuration;
namespace QuataTia.DTOs.Contabilidad;

public class ContabilidadLookupsDTO
{
    public List<FiltroOpcionDTO> CentrosCosto { get; set; } = new();
    public List<FiltroOpcionDTO> Sucursales { get; set; } = new();
    public List<FiltroOpcionDTO> TiposAsiento { get; set; } = new();
    public List<FiltroOpcionDTO> UnidadesNegocio { get; set; } = new();
}
