/*
 * Contract for price updates: lookups, a query shaped by filters plus a config DTO, per-row
 * recalculation and saving.
 */
using QuataTia.DTOs.Articulos.ActualizarPrecios;

namespace SabioAPI.Interfaces
{
    public interface IActualizarPreciosService
    {
        Task<ActualizarPreciosLookupsDTO> ObtenerLookupsAsync();
        Task<ActualizarPreciosResponseDTO> ConsultarAsync(ActualizarPreciosFiltrosDTO filtros, ActualizarPreciosConfigDTO config);
        /// <summary>
        /// The only synchronous member: a row is recalculated and returned without awaiting.
        /// </summary>
        RecalcularPrecioResponseDTO RecalcularFila(RecalcularPrecioRequestDTO request);
        Task<GrabarPreciosResponseDTO> GrabarAsync(GrabarPreciosRequestDTO request);
    }
}
