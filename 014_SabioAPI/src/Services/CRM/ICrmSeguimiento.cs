/*
 * A single awaited query with no alias parameter that returns a list of CrmSeguimientoDTO.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public interface ICrmSeguimiento
{
    Task<List<CrmSeguimientoDTO>> ObtenerMiasAsync(CancellationToken ct = default);
}
