using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// By default at most 800 records are returned; leaving cuenta null returns them for every account.
/// </summary>
public interface ICRMGeoService
{
    /// <summary>Registros de geo-acceso, opcionalmente de una cuenta.</summary>
    Task<CrmGeoResponseDTO> ListarAsync(int? cuenta = null, int tope = 800);
}
