using SabioDbContext;

namespace SabioAPI.Interfaces;

/// <summary>
/// Audit log entries for use cases.
/// </summary>
public interface IUseCaseEventLogService
{
    /// <summary>
    /// The use-case code comes from the URI of the current request, so this only works inside a
    /// request.
    /// </summary>
    Task AppendLogForCurrentRequestAsync(
        SabioDbContext.SabioDbContext db,
        short usuari,
        string obsolmedorn,
        int? pknume = null,
        string? pktext = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserta un evento del bitácora usando un código explícito del catálogo
    /// (en lugar del inferido por la URI del request actual). Útil para acciones derivadas
    /// que corren en el mismo endpoint que el código base — ej: Avanzar de remitos genera
    /// un Presupuesto pero necesita que el evento aparezca en "Presupuestos > Nuevo" del
    /// LogAuditoria, no en "Remitos > Avanzar".
    /// </summary>
    Task AppendLogWithUseCaseCodeAsync(
        SabioDbContext.SabioDbContext db,
        short usuari,
        string useCaseCode,
        string obsolmedorn,
        int? pknume = null,
        string? pktext = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes several queued rows under one explicit use-case code instead of one entry per call.
    /// </summary>
    Task AgregarPendientesAsync(
        SabioDbContext.SabioDbContext db,
        short usuari,
        string useCaseCode,
        IReadOnlyList<LogAuditoriaFila> filas,
        CancellationToken cancellationToken = default);
}
