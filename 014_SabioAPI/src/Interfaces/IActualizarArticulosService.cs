/*
 * Contract for bulk article updates; the same filter DTO drives the paged query, the applied
 * changes and the per-list summary.
 */
using QuataTia.DTOs.Articulos.ActualizarArticulos;

namespace SabioAPI.Interfaces
{
    public interface IActualizarArticulosService
    {
        Task<ActualizarArticulosLookupsDTO> ObtenerLookupsAsync();
        /// <summary>
        /// pagina and tamano choose the page and its size.
        /// </summary>
        Task<ActualizarArticulosConsultaDTO> ConsultarAsync(ActualizarArticulosFiltrosDTO filtros, int pagina, int tamano);
        Task<ActualizarArticulosAplicarDTO> AplicarAsync(ActualizarArticulosFiltrosDTO filtros, ActualizarArticulosCambiosDTO cambios);
        Task<ActualizarArticulosListaResumenDTO> ResumirListaAsync(ActualizarArticulosFiltrosDTO filtros, short lista);
    }
}
