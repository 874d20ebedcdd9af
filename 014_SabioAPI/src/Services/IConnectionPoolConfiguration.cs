namespace SabioAPI.Services;

/// <summary>
/// Pool settings come from a single global configuration shared by all environments and connection
/// strings built here.
/// </summary>
public interface IConnectionPoolConfiguration
{
    /// <summary>
    /// Aplica la configuración de pooling global a un entorno
    /// </summary>
    void AplicarConfiguracionPool(SylaVel.Entorno entorno);

    /// <summary>
    /// Genera un connection string con configuración de pooling aplicada
    /// </summary>
    string GenerarConnectionStringConPooling(string user, string pass, string database, string server, int port);

    /// <summary>
    /// Genera un connection string PostgreSQL para la empresa indicada por su alias técnico
    /// (key de la fila en la tabla de configuración por empresa). Resolución por alias, no
    /// por database: si el alias no existe en la tabla lanza.
    /// </summary>
    string GenerarConnectionStringPostgres(SabioAPI.GlobalUsings.EmpresaConfig config);

    /// <summary>
    /// Obtiene el valor de una configuración específica
    /// </summary>
    bool Pooling { get; }
    /// <summary>
    /// Minimum and maximum pool sizes. Keeping the minimum at or below the maximum is the caller's
    /// concern.
    /// </summary>
    int MaxPoolSize { get; }
    int MinPoolSize { get; }
    int ConnectionLifeTime { get; }
    int ConnectionTimeout { get; }

    /// <summary>
    /// Guardia de resiliencia de conexión: límites del EnableRetryOnFailure de
    /// Entity Framework para errores transitorios de PostgreSQL (caída corta,
    /// failover). Lo consume SabioDbContext.OnConfiguring.
    /// </summary>
    int EfRetryMaxCount { get; }
    /// <summary>
    /// Upper limit on delay between EF retries, in seconds, paired with EfRetryMaxCount.
    /// </summary>
    int EfRetryMaxDelaySeconds { get; }
}
