/*
 * CRM equipment: a paged query with optional filters that returns rows plus a total CUIT count, a
 * bulk update, and a conversion to view DTOs.
 */
using SabioDbContext;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICRMVEquiposService
    {
        /// <summary>
        /// Every filter is optional. pagina defaults to 1 and registros to 50.
        /// </summary>
        Task<(List<V_Crm_EquiposModel> equipos, int totalCuits)>
            ObtenerAsync(
                string? nombre = null,
                string? cuit = null,
                int? nrosuc = null,
                int? estado = null,
                bool? test = null,
                bool? interno = null,
                bool? inactivos = null,
                int pagina = 1,
                int registros = 50);

        /// <summary>
        /// Takes a list of updates and returns a bool.
        /// </summary>
        Task<bool> ModificarAsync(List<EquipoUpdateDTO> equipos);

        Task<List<VCrmEquipoViewDTO>> ConEscritorioAsync(List<V_Crm_EquiposModel> equipos);
    }
}
