using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Stock.ConsultaElementos;
using QuataTia.DTOs.Stock.ConsultaMovStock;

namespace SabioAPI.Interfaces;

/// <summary>
/// Contract for the article filter catalogs and lookups.
/// </summary>
public interface IFiltrosArticulosService
{
    /// <summary>
    /// Obtiene la configuración de filtros de artículos.
    /// </summary>
    Task<FiltrosArticulosConfigDTO> ObtenerFiltrosArticulosAsync();

    /// <summary>
    /// Catálogos de la Consulta de Elementos.
    /// </summary>
    Task<ConsultaElementosLookupsDTO> ObtenerLookupsConsultaElementosAsync(bool conStkReal = false);

    /// <summary>
    /// Catálogos de la Consulta de Movimientos de Stock.
    /// </summary>
    Task<ConsultaMovStockLookupsDTO> ObtenerLookupsConsultaMovStockAsync();
}
