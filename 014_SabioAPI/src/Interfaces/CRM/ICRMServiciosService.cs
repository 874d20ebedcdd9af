using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Service de servicios CRM: el catalogo de servicios, las versiones y los servicios por cuenta.
/// </summary>
public interface ICRMServiciosService
{
    Task<List<CrmServicioDTO>> ObtenerServiciosAsync();
    Task<CrmServicioDTO?> ObtenerServicioPorIdAsync(int id);
    /// <summary>
    /// Create, modify and delete report their outcome only as a bool.
    /// </summary>
    Task<bool> CrearServicioAsync(CrearCrmServicioRequestDTO dto);
    Task<bool> ModificarServicioAsync(ModificarCrmServicioRequestDTO dto);
    Task<bool> EliminarServicioAsync(int id);
    Task<List<CrmVersionDTO>> ObtenerVersionesAsync();
    /// <summary>
    /// Batch lookup over a list of accounts in a single call.
    /// </summary>
    Task<List<PlanFacAgregadoCuentaDTO>> ObtenerAgregadosPlanFacAsync(IReadOnlyList<int> cuentas);
    /// <summary>Agregados de los servicios de un lote de cuentas.</summary>
    Task<List<ServiciosCuentaAgregadoCuentaDTO>> ObtenerAgregadosServiciosCuentaAsync(IReadOnlyList<int> cuentas);
    /// <summary>
    /// Leaving sucursal null means no branch filter.
    /// </summary>
    Task<List<ServicioCuentaDTO>> ObtenerServiciosDeCuentaAsync(int cuenta, int? sucursal = null);
    Task<List<PlanFacServicioDTO>> ObtenerPlanFacDeCuentaAsync(int cuenta);
    /// <summary>
    /// Brings the account in line with its PlanFac data. The result DTO reports what happened.
    /// </summary>
    Task<SincronizarPlanFacResultDTO> SincronizarDesdePlanFacAsync(int cuenta);
    Task<bool> CrearServicioCuentaAsync(CrearServicioCuentaRequestDTO dto);
    Task<bool> ModificarServicioCuentaAsync(ModificarServicioCuentaRequestDTO dto);
    Task<bool> EliminarServicioCuentaAsync(EliminarServicioCuentaRequestDTO dto);
}
