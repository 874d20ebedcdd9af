using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Seguimiento comercial (tareas de vendedor).
/// </summary>
public interface ICrmComercialService
{
    /// <summary>Catalogos (agentes/estados/tipos) leidos por alias.</summary>
    Task<CrmComercialCatalogosDTO> ObtenerCatalogosAsync(string alias, CancellationToken ct = default);

    /// <summary>Tareas con filtros.</summary>
    Task<List<CrmOportunidadDTO>> ListarAsync(string alias, CrmOportunidadesFiltroDTO filtro, CancellationToken ct = default);

    /// <summary>Una tarea.</summary>
    Task<CrmOportunidadDTO?> ObtenerAsync(string alias, int numero, CancellationToken ct = default);

    /// <summary>Catalogos, una tarea y las tareas relacionadas a ella, sin sesion.</summary>
    Task<(CrmComercialCatalogosDTO Catalogos, CrmOportunidadDTO? Tarea, List<CrmOportunidadDTO> HistorialComercial)> ContextoSinSesionAsync(
        string alias, int numero, int max, CancellationToken ct = default);

    /// <summary>
    /// Every method takes the tenant alias explicitly, plus an optional cancellation token.
    /// CrearAsync always returns a task.
    /// </summary>
    Task<CrmOportunidadDTO> CrearAsync(string alias, CrmOportunidadGuardarDTO dto, CancellationToken ct = default);
    /// <summary>
    /// Returns null when nothing comes back for that numero. CambiarEstadoAsync and
    /// MarcarRealizadaAsync behave the same way.
    /// </summary>
    Task<CrmOportunidadDTO?> ModificarAsync(string alias, int numero, CrmOportunidadGuardarDTO dto, CancellationToken ct = default);
    Task<CrmOportunidadDTO?> CambiarEstadoAsync(string alias, int numero, int estado, CancellationToken ct = default);
    /// <summary>
    /// Marks the task as done, using the data in dto.
    /// </summary>
    Task<CrmOportunidadDTO?> MarcarRealizadaAsync(string alias, int numero, CrmOportunidadRealizarDTO dto, CancellationToken ct = default);

    /// <summary>Resumen sobre las mismas tareas del filtro.</summary>
    Task<CrmComercialResumenDTO> ObtenerResumenAsync(string alias, CrmOportunidadesFiltroDTO filtro, CancellationToken ct = default);

    /// <summary>
    /// Busca cuentas para relacionar una tarea.
    /// </summary>
    Task<List<CuentaAgendaItemDTO>> BuscarCuentasAsync(string alias, string texto, CancellationToken ct = default);

    /// <summary>
    /// Guarda la lista de etapas de un tipo.
    /// </summary>
    Task<CrmComercialCatalogosDTO> GuardarEtapasAsync(string alias, int tipo, CrmPlannerEtapasGuardarDTO pedido, CancellationToken ct = default);
}
