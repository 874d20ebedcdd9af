using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Sql;

/// <summary>
/// Límites de una ejecución de lectura. El timeout es del roundtrip de la herramienta;
/// el tope de filas y bytes acota lo que el modelo y SSE ven, sin inventar bytes de OOM.
/// </summary>
public sealed record SqlReadLimits(int TimeoutSeconds, int MaxRows, int MaxBytes);

/// <summary>Resultado de una lectura: columnas, filas y la acotación exacta con que se cerró.</summary>
public sealed class SqlReadResult
{
    /// <summary>
    /// Defaults to empty rather than null so an error result can be read without null checks.
    /// </summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Each row is an array aligned by index with Columns.
    /// </summary>
    public IReadOnlyList<object?[]> Rows { get; init; } = Array.Empty<object?[]>();

    /// <summary>Verdadero si hubo más filas (o más bytes) y se cortó al tope.</summary>
    public bool Truncated { get; init; }

    /// <summary>Tiempo real del motor. Nunca un cálculo de UI: lo cronometra quien mide.</summary>
    public long DurationMs { get; init; }

    /// <summary>Mensaje ante una propiedad de 4xx: lo trae para que el SQL se pueda corregir.</summary>
    public string? EngineError { get; init; }
}

/// <summary>
/// Rejected is true when the probe found the identity unable to write; Detail carries the
/// explanation for the startup check.
/// </summary>
public sealed record ReadOnlyProbeResult(bool Rejected, string Detail);

/// <summary>
/// El ejecutor que habla con el motor por la API de consulta (Firebird hoy). Vive en el
/// SDK para que el executor de SQL — dueño de la validación y los bytes — no dependa del
/// BFF; la implementación concreta es la que distingue los 4xx por su propiedad.
/// </summary>
public interface IReadOnlySqlExecutor
{
    /// <summary>
    /// Limits are passed per call so each tool can bound rows, bytes and time independently.
    /// </summary>
    Task<SqlReadResult> ExecuteAsync(
        AgentPrincipal principal, string sql, SqlReadLimits limits,
        CancellationToken cancellationToken);

    /// <summary>
    /// Prueba en frío que la identidad de lectura no puede escribir (rollo 3.3): dos
    /// operaciones distintas que deben rebotar — un borrado en una tabla baja del ledger
    /// y una asignación. "No" por los dos caminos; un "sí" en
    /// cualquiera es un hueco de permisos que el arranque debe rechazar.
    /// </summary>
    Task<ReadOnlyProbeResult> ProbeReadOnlyAsync(
        AgentPrincipal principal, CancellationToken cancellationToken);

    /// <summary>
    /// Motor de la bóveda para este principal (decisión 2 amendment A de SDK-1.2): la raíz lo
    /// escribe al metadata del retrato para que el agente no lo adivine. `firebird` para el
    /// simulador; la bóveda real reporta su motor al arranque. El default conserva a los
    /// executors que predan la decisión — son Firebird por declaración.
    /// </summary>
    string MotorDe(AgentPrincipal principal) => "firebird";
}
