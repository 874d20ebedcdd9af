/*
 * Builds Planner work from mail. ProponerAsync reports progress through a callback that takes two
 * strings. CrearAsync and SumarAsync return the created items.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmPlannerMailService
    {
        Task<CrmPlannerPropuestaDTO> ProponerAsync(string alias, CrmPlannerDesdeMailDTO pedido,
            Func<string, string, Task> avance, CancellationToken ct);
        Task<CrmPlannerCreadasDTO> CrearAsync(string alias, CrmPlannerCrearDesdeMailDTO pedido, CancellationToken ct);
        Task<CrmPlannerCreadasDTO> SumarAsync(string alias, CrmPlannerSumarDesdeMailDTO pedido, CancellationToken ct);
    }
}
