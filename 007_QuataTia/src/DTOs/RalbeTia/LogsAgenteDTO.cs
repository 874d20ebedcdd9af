namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Qué le pide el administrador al agente de logs. Los filtros de texto son opcionales —
/// se usan solo los que vengan, no con defaults.
/// </summary>
public sealed class LogsAgentePedidoDTO
{
    /// <summary>
    /// Both bounds are required; a default DateTime here would mean an unset range, not every date.
    /// </summary>
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    /// <summary><c>null</c> = todos.</summary>
    public string Usuario { get; set; }
    /// <summary>Texto del error o del flujo en que estaba — <c>null</c> = todos.</summary>
    public string Texto { get; set; }
    /// <summary>Vacía = todas.</summary>
    public List<string> Fuentes { get; set; } = new();
    /// <summary>
    /// Null means no filter, the same as Usuario and Texto.
    /// </summary>
    public string Pantalla { get; set; }
    public string Cliente { get; set; }
    /// <summary><c>false</c> = todos los eventos. <c>true</c> = solo los marcados como problema.</summary>
    public bool SoloProblemas { get; set; }
}

/// <summary>
/// Lo que se le muestra al administrador y lo que el frontend usa para
/// recortar los selects de la próxima consulta.
/// </summary>
public sealed class LogsAgenteResultadoDTO
{
    public List<LogAgenteItemDTO> Items { get; set; } = new();
    /// <summary>
    /// The sources that were actually queried, which the frontend uses to narrow the next query's
    /// options.
    /// </summary>
    public List<string> Consultadas { get; set; } = new();
    /// <summary>
    /// Non-fatal notices, such as a source that could not be read, shown next to the results.
    /// </summary>
    public List<string> Avisos { get; set; } = new();
}

/// <summary>
/// Cuerpo original de cada evento, no la síntesis del agente.
/// </summary>
public sealed class LogAgenteItemDTO
{
    public DateTime Hora { get; set; }
    public string Nivel { get; set; }
    public string Origen { get; set; }
    public string Usuario { get; set; }
    public string Pantalla { get; set; }
    public string Fuente { get; set; } = "";
    /// <summary>Cuerpo completo, sin recortar: es la evidencia primaria.</summary>
    public string Mensaje { get; set; } = "";
}
