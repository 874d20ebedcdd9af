/*
 * Declares a filtered query and a parameterless lookups fetch, each returning its own response
 * DTO.
 */
using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Services.Domain
{
    public interface IRetencionesConsultaService
    {
        Task<RetencionesResponseDTO> ConsultarAsync(RetencionesFiltrosDTO filtros);
        Task<RetencionesLookupsDTO> ObtenerLookupsAsync();
    }
}
