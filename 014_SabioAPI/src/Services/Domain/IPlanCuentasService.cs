/*
 * Declares reads plus create, modify and delete writes that share one response type; deletion also
 * takes a replacement account, which BuscarCuentasReemplazoAsync can search for by filter.
 */
using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para el Plan de Cuentas Contables.
    /// </summary>
    public interface IPlanCuentasService
    {
        /// <summary>
        /// pagina with registrosPorPagina choose the page of results, and soloImputables is false
        /// unless passed.
        /// </summary>
        Task<PlanCuentasListadoResponseDTO> ConsultarAsync(string filtro, int pagina, int registrosPorPagina, bool soloImputables = false);
        Task<PlanCuentasPermisosDTO> ObtenerPermisosAsync();
        Task<PlanCuentasLookupsDTO> ObtenerLookupsAsync();
        Task<PlanCuentaProximoCodigoDTO> ObtenerProximoCodigoAsync(string cuentaBase);
        Task<PlanCuentaABMResponseDTO> GrabarAsync(PlanCuentaGrabarRequestDTO request);
        Task<PlanCuentaABMResponseDTO> ModificarAsync(PlanCuentaGrabarRequestDTO request);
        Task<PlanCuentaUsoResponseDTO> ObtenerUsoAsync(string cuenta);
        Task<PlanCuentaABMResponseDTO> EliminarAsync(string cuenta, string cuentaReemplazo);
        Task<List<PlanCuentaReemplazoItemDTO>> BuscarCuentasReemplazoAsync(string filtro);
    }
}
