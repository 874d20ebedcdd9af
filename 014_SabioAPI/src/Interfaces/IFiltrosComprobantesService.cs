using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Interfaces;

/// <summary>
/// Contract for the voucher query lookups.
/// </summary>
public interface IFiltrosComprobantesService
{
    /// <summary>
    /// Obtiene catálogos de Consulta Comprobantes.
    /// </summary>
    Task<ConsultaComprobantesLookupsDTO> ObtenerLookupsConsultaComprobantesAsync(string? aliasEmpresa = null);

    /// <summary>
    /// Obtiene opciones de choferes filtradas por transporte
    /// </summary>
    /// <param name="transporte">ID del transporte</param>
    /// <returns>Lista de choferes del transporte</returns>
    Task<List<FiltroOpcionDTO>> ObtenerChoferesPorTransporteAsync(int transporte);

    /// <summary>
    /// Obtiene opciones de vehículos filtradas por transporte
    /// </summary>
    /// <param name="transporte">ID del transporte</param>
    /// <returns>Lista de vehículos del transporte</returns>
    Task<List<FiltroOpcionDTO>> ObtenerVehiculosPorTransporteAsync(int transporte);
}
