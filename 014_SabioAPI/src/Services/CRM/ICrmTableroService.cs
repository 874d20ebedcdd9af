/*
 * Returns a CrmTableroDTO for an alias over the desde to hasta date range, optionally narrowed by
 * tipo.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public interface ICrmTableroService
{
    Task<CrmTableroDTO> ObtenerAsync(string alias, DateTime desde, DateTime hasta, string? tipo = null, CancellationToken ct = default);
}
