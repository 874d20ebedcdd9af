using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Single write on an account's commercial state; the bool reports whether it was applied.
/// </summary>
public interface ICRMExpedienteService
{
    /// <summary>
    /// Cambia el estado comercial de una cuenta.
    /// </summary>
    Task<bool> ModificarEstadoComercialAsync(ModificarEstadoComercialExpedienteRequestDTO dto);
}
