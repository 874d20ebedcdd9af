/*
 * Plain data carriers for running one console statement: a request with the SQL text, its kind,
 * limits and optional parameters, and a result with the column metadata, rows, cap flags and plan
 * output.
 */
namespace SabioAPI.Services.Consola.Executors;

/// <summary>Petición de ejecución de una sentencia en la consola.</summary>
public sealed class SqlExecRequest
{
    public SqlSentenciaTipo Kind { get; init; }
    public int MaxRows { get; init; }
    public int CommandTimeoutSec { get; init; }
    public bool ExplainOnly { get; init; }
    public IReadOnlyDictionary<string, string>? Parameters { get; init; }
    public string Sql { get; init; } = string.Empty;
    /// <summary>
    /// Each request gets its own counter unless another instance is given at init; Usados is
    /// settable, so any holder of that reference can add to it.
    /// </summary>
    public PresupuestoBlobs Blobs { get; init; } = new PresupuestoBlobs();
}

/// <summary>Contador de lo ya usado en blobs durante una ejecución.</summary>
public sealed class PresupuestoBlobs
{
    public long Usados { get; set; }
}

/// <summary>Resultado de ejecutar una sentencia.</summary>
public sealed class SqlExecResult
{
    public SqlSentenciaTipo Kind { get; init; }
    public int RowsAffected { get; set; }
    public long DurationMs { get; set; }
    public bool HitRowCap { get; set; }
    public bool HitByteCap { get; set; }
    public bool Interrupted { get; set; }
    public string? Warning { get; set; }
    public string? Plan { get; init; }
    public List<SqlColumnMetaInternal> Columns { get; init; } = new List<SqlColumnMetaInternal>();
    public List<object[]> Rows { get; set; } = new List<object[]>();
    public List<string> PlanWarnings { get; init; } = new List<string>();
    /// <summary>
    /// Getter-only, so entries are added to this existing list rather than a new list being
    /// assigned.
    /// </summary>
    public List<(string, int, int, long)> BlobTokens { get; } = new List<(string, int, int, long)>();
}

/// <summary>Metadatos de una columna del resultado.</summary>
public sealed class SqlColumnMetaInternal
{
    public string? ProviderTypeName { get; init; }
    public string? ClrTypeName { get; init; }
    public bool IsBlob { get; init; }
    public bool IsTextBlob { get; init; }
    /// <summary>
    /// These three are settable after construction, unlike the type fields above, which are
    /// init-only.
    /// </summary>
    public bool IsNullable { get; set; }
    public string? BaseTable { get; set; }
    public string? BaseColumn { get; set; }
    public string Name { get; init; } = string.Empty;
}
