using QuataTia.DTOs.CRM;

namespace SabioAPI.Interfaces.CRM;

/// <summary>
/// Permisos del planner por agente.
/// </summary>
public interface ICrmPlannerAccesoService
{
    /// <summary>
    /// Devuelve qué acciones del planner tiene el agente logueado (en el tenant).
    /// </summary>
    Task<CrmPlannerPermisosDTO> PermisosAsync(string alias, CancellationToken ct = default);

    /// <summary>
    /// 403 si el agente no tiene acceso al planner.
    /// </summary>
    Task ExigirUsarAsync(string alias, CancellationToken ct = default);

    /// <summary>403 si el agente no tiene DirigirTodo.</summary>
    Task ExigirDirigirTodoAsync(string alias, string accion, CancellationToken ct = default);

    /// <summary>
    /// True si el agente puede dirigir la cuenta para ese tipo de tarea.
    /// </summary>
    Task<bool> DirigeAsync(string alias, int cuenta, int tipo, CancellationToken ct = default);

    /// <summary>Falla si la tarea no existe o si el agente no la puede editar.</summary>
    Task ExigirEditarAsync(string alias, int numero, CancellationToken ct = default);

    /// <summary>True si el agente dado es responsable a cargo del agente logueado.</summary>
    Task<bool> EsMiResponsableAsync(string alias, int responsable, CancellationToken ct = default);

    /// <summary>Marca en cada DTO si el agente logueado puede editarlo.</summary>
    Task MarcarEditablesAsync(string alias, IEnumerable<CrmOportunidadDTO> tareas, CancellationToken ct = default);

    /// <summary>
    /// Asigna (o quita) un lider.
    /// </summary>
    Task<CrmPlannerConfigDTO> AsignarLiderAsync(string alias, CrmPlannerAsignarLiderDTO pedido, CancellationToken ct = default);
}
