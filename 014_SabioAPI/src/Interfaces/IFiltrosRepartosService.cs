using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Repartos;

namespace SabioAPI.Interfaces;

/// <summary>
/// Contract for the delivery cut query filters.
/// </summary>
public interface IFiltrosRepartosService
{
    /// <summary>
    /// Obtiene las opciones de filtrado para Pantalla consultaCorteReparto
    /// </summary>
    Task<FiltrosRepartosConfigDTO> ObtenerFiltrosRepartosAsync();

    /// <summary>
    /// Obtiene los vehículos filtrados por transporte
    /// </summary>
    Task<List<FiltroVehiculoOpcionDTO>> ObtenerVehiculosPorTransporteAsync(int transporteId);

    /// <summary>
    /// Obtiene los choferes filtrados por transporte
    /// </summary>
    Task<List<FiltroOpcionDTO>> ObtenerChoferesPorTransporteAsync(int transporteId);
}
