using System.Data.Common;
using Comunes;

namespace SabioAPI.Services;

/// <summary>
/// Respuesta para DETALLE_EXPORTACION
/// Se mantiene NOMBRE como campo disponible para consumo interno/legacy.
/// </summary>
public class DetalleExportacionResponse
{
    public int NUMERO { get; set; }

    public int NUMEXP { get; set; }

    /// <summary>
    /// Kept as an available field for internal consumers, as the summary states.
    /// </summary>
    public string NOMBRE { get; set; } = string.Empty;

    public string ARCHIV { get; set; } = string.Empty;

    public string SQL { get; set; } = string.Empty;

    public string SEPARA { get; set; } = string.Empty;

    public int TIPO { get; set; }

    /// <summary>
    /// A short flag, like COMBEXP in ExportacionResponse, rather than a bool.
    /// </summary>
    public short SINCAB { get; set; }

    public DetalleExportacionResponse() { }
}

/// <summary>
/// Respuesta para EXPORTACION
/// </summary>
public class ExportacionResponse
{
    public int NUMERO { get; set; }

    public string NOMBRE { get; set; } = string.Empty;

    public string DESCRI { get; set; } = string.Empty;

    public short COMBEXP { get; set; }

    public ExportacionResponse() { }
}

/// <summary>
/// Respuesta para exportación combinada con resultado de ejecución
/// </summary>
public class ExportacionCombinadaResponse
{
    public bool Success { get; set; }

    /// <summary>
    /// Stays an empty string unless set; Success is the field to test for failure.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty array rather than null, so a failed export still has a non-null Content.
    /// </summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();

    public string ContentType { get; set; } = string.Empty;

    public string Codificacion { get; set; } = string.Empty;

    public ExportacionCombinadaResponse() { }
}

/// <summary>
/// Respuesta para archivo de exportación
/// </summary>
public class ArchivoExportacion
{
    public int NUMERO { get; set; }

    public string ARCHIV { get; set; } = string.Empty;

    public ArchivoExportacion() { }
}
