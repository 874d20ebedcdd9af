using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// CRUD de Estados Comerciales de CRM (tabla Crm_Estados_Comerciales).
/// </summary>
public interface ICRMEstadosComercialesService
{
    /// <summary>
    /// Obtiene todos los estados comerciales
    /// </summary>
    Task<List<Crm_Estados_ComercialesModel>> ObtenerTodosAsync();

    /// <summary>
    /// Obtiene un estado comercial por su ID
    /// </summary>
    Task<Crm_Estados_ComercialesModel?> ObtenerPorIdAsync(int id);

    /// <summary>
    /// Crea un nuevo estado comercial
    /// </summary>
    Task<bool> CrearAsync(CrearEstadoComercialRequestDTO dto);

    /// <summary>
    /// Modifica un estado comercial existente
    /// </summary>
    Task<bool> ModificarAsync(ModificarEstadoComercialRequestDTO dto);

    /// <summary>
    /// Elimina un estado comercial
    /// </summary>
    Task<bool> EliminarAsync(int id);
}
