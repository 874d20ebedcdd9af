namespace SabioAPI.Configuration;

/// <summary>
/// Límites y timers del backend del editor SQL embebido.
/// Configurables desde appsettings para ajustar sin recompilar.
/// </summary>
public sealed class ConsolaSqlOptions
{
    /// <summary>Tope de filas por defecto cuando el request trae MaxRows=0.</summary>
    public int DefaultMaxRows { get; set; } = 1000;

    /// <summary>Tope duro de filas que el backend acepta aunque el cliente pida más.</summary>
    public int AbsoluteMaxRows { get; set; } = 10000;

    /// <summary>DbCommand.CommandTimeout por defecto cuando el request trae TimeoutSec=0.</summary>
    public int DefaultTimeoutSec { get; set; } = 30;

    /// <summary>Tope duro del timeout pedido por el cliente.</summary>
    public int AbsoluteMaxTimeoutSec { get; set; } = 120;

    /// <summary>Tope del JSON total de la respuesta.</summary>
    public int MaxBytesResponse { get; set; } = 10 * 1024 * 1024;

    /// <summary>Largo máximo de una celda de texto antes de truncarla en el dump.</summary>
    public int MaxCharsPerCell { get; set; } = 2048;

    /// <summary>Tamaño máximo de un blob descargable.</summary>
    public int MaxBlobDownloadBytes { get; set; } = 10 * 1024 * 1024;

    /// <summary>Tope de bytes de blobs que se devuelven por query.</summary>
    public long MaxBlobBytesPerQuery { get; set; } = 50L * 1024 * 1024;

    /// <summary>Largo máximo del texto de un blob de tipo texto que se muestra en el dump.</summary>
    public int MaxCharsPerTextBlob { get; set; } = 200_000;

    /// <summary>Minutos sin uso tras los cuales la sesión transaccional se cierra sola.</summary>
    public int TransactionIdleMinutes { get; set; } = 10;

    /// <summary>Tope de sentencias por ejecución multi-statement.</summary>
    public int MaxScriptStatements { get; set; } = 500;

    /// <summary>Vigencia en minutos del token de descarga de blob devuelto por el dump.</summary>
    public int BlobTokenTtlMinutes { get; set; } = 10;

    /// <summary>Vida útil en minutos del registro en memoria de ejecuciones lanzadas.</summary>
    public int ExecutionRegistryTtlMinutes { get; set; } = 10;

    /// <summary>Filas por página por defecto del explorador de tablas.</summary>
    public int DefaultTablePageSize { get; set; } = 50;

    /// <summary>Tope duro de filas por página del explorador.</summary>
    public int MaxTablePageSize { get; set; } = 200;

    /// <summary>Máximo de columnas contra las que se busca un término suelto.</summary>
    public int MaxSearchColumns { get; set; } = 12;

    /// <summary>Largo máximo del término de búsqueda libre.</summary>
    public int MaxSearchTermLength { get; set; } = 200;
}
