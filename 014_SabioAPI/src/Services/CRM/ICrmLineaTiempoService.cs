/*
 * Reads a CRM timeline for one account over a number of days.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmLineaTiempoService
    {
        Task<CrmLineaTiempoDTO> ObtenerAsync(string alias, int cuenta, int dias, CancellationToken ct = default);
    }
}
