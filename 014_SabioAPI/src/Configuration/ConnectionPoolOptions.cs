namespace SabioAPI.Configuration;

/// <summary>
/// Opciones del pool de conexiones a la base.
/// </summary>
public class ConnectionPoolOptions
{
    public bool Pooling { get; set; }
    public int MaxPoolSize { get; set; }
    public int MinPoolSize { get; set; }
    public int ConnectionLifeTime { get; set; }
    public int ConnectionTimeout { get; set; }

    /// <summary>
    /// Default character set when the configuration sets none.
    /// </summary>
    public string Charset { get; set; } = "ISO8859_1";

    // Reintentos del execution strategy sobre fallos transitorios.
    public int EfRetryMaxCount { get; set; }
    /// <summary>
    /// Both are zero unless configured.
    /// </summary>
    public int EfRetryMaxDelaySeconds { get; set; }
}
