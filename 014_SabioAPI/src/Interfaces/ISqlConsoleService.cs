using QuataTia.DTOs.Consola;

namespace SabioAPI.Interfaces;

/// <summary>
/// Motor de ejecución de la consola SQL.
///
/// Reglas:
///   - Cada ejecución abre su PROPIA transacción (EjecutarAsync) salvo que la sesión
///     tenga una transacción manual abierta.
///   - Respeta COMMIT/ROLLBACK explícitos del usuario por separado mediante la sesión
///     (CerrarTransaccionAsync / EstadoTransaccion).
///   - Sintaxis Postgres ($1, ::jsonb).
/// </summary>
public interface ISqlConsoleService
{
    /// <summary>
    /// Ejecución del editor.
    ///   - Si request.SessionId viene informado y la sesión tiene una transacción manual
    ///     abierta, el statement corre EN esa transacción.
    ///   - Sin sesión informada o sin transacción manual → cada ejecución abre su propia
    ///     transacción y la cierra siempre.
    /// </summary>
    Task<SqlExecResponseDTO> EjecutarAsync(SqlExecRequestDTO request, CancellationToken cancellationToken);

    /// <summary>
    /// Cancela una ejecución por su ExecutionId.
    /// Devuelve true si la ejecución seguía en curso y se le pidió abortar.
    /// </summary>
    bool Cancelar(Guid executionId);

    /// <summary>Estado de la transacción manual de una sesión. Inspección pura, no abre transacción.</summary>
    SqlTransactionStatusDTO EstadoTransaccion(Guid sessionId);

    /// <summary>
    /// Cierra la transacción manual de una sesión con ROLLBACK (confirmar=false) o
    /// COMMIT (confirmar=true). Devuelve el estado resultante.
    /// </summary>
    Task<SqlTransactionStatusDTO> CerrarTransaccionAsync(Guid sessionId, bool confirmar);

    /// <summary>Catálogo recortado (schema padron + sabio_prompts) consumible por la consola.</summary>
    Task<SqlCatalogDTO> ObtenerCatalogoAsync(string alias, bool refrescar, CancellationToken cancellationToken);

    /// <summary>Columnas de un objeto, resueltas por alias.</summary>
    Task<IReadOnlyList<SqlColumnDTO>> ObtenerColumnasAsync(string alias, string objeto, CancellationToken cancellationToken);

    /// <summary>
    /// Vista previa SELECT * FROM "&lt;tabla&gt;" LIMIT N. Resuelve la tabla del catálogo SQL
    /// por alias y reusa EjecutarAsync con un SQL generado en el servidor con el nombre hallado.
    /// El nombre de tabla viene del catálogo, nunca directo del input.
    /// </summary>
    Task<SqlExecResponseDTO> PreviewTablaAsync(string alias, string tabla, int limit, CancellationToken cancellationToken);
}
