using System.ComponentModel;

namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// Limits on what one agent SQL query can cost in time and how much of its result reaches the
/// model's context.
/// </summary>
public sealed class SqlToolOptions
{
    /// <summary>Timeout por consulta SQL del agente, en segundos.</summary>
    [Description("Tope de tiempo por consulta SQL del agente, en segundos. Default 30.")]
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Filas máximas que una consulta devuelve al contexto del agente.</summary>
    [Description("Tope de filas que una consulta devuelve al contexto del agente. Default 200.")]
    public int MaxRows { get; set; } = 200;

    /// <summary>Tope aproximado de bytes de resultado devueltos al contexto del agente.</summary>
    [Description("Tope aproximado de bytes de resultado devueltos al contexto del agente. Default 200000.")]
    public int MaxBytes { get; set; } = 200_000;
}
