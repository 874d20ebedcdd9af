using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

public interface ICRMSucursalesService
{
    /// <summary>
    /// Branches that belong to one account.
    /// </summary>
    Task<List<SucursalDTO>> ObtenerPorCuentaAsync(int cuenta);
    /// <summary>
    /// Sucursales del mismo plan que viven en otras cuentas.
    /// </summary>
    Task<List<SucursalDTO>> ObtenerDelPlanEnOtrasCuentasAsync(int cuenta);
    /// <summary>
    /// The bool reports whether the change was saved.
    /// </summary>
    Task<bool> ModificarAsync(ModificarSucursalRequestDTO dto);
}
