using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// List of boards shown on the home screen, each as a light summary.
/// </summary>
public class TablerosInicioDTO : ResponseModelDTO
{
    public List<TableroResumenDTO> Tableros { get; set; } = new();
}

/// <summary>
/// Resumen de un tablero para el inicio: lo que mostramos en una baldosa (nombre o,
/// si no lo tiene, el código; página que lo ubica en el menú; cuándo se actualizó por
/// última vez los datos). No trae la definición completa para que cargar la lista sea
/// liviano.
/// </summary>
public class TableroResumenDTO
{
    /// <summary>
    /// Code of the board, which is its key. Nombre may be empty, in which case the tile shows this
    /// code.
    /// </summary>
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public string? Icono { get; set; }
    /// <summary>
    /// Inicio and Menu decide where the tile appears: on the home screen, in the menu, or both.
    /// </summary>
    public bool Inicio { get; set; }
    public bool Menu { get; set; }
    public string? Rama { get; set; }
    /// <summary>
    /// Target devices. It defaults to "ambos" when nothing more specific is given.
    /// </summary>
    public string Dispositivos { get; set; } = "ambos";
    /// <summary>
    /// Counts only. The pages and visuals themselves are not sent in this summary.
    /// </summary>
    public int Paginas { get; set; }
    public int Visuales { get; set; }
    /// <summary>
    /// A partir de cuándo hay datos para mostrar: la menor fecha de actualización entre
    /// las páginas.
    /// </summary>
    public DateTime? Actualizado { get; set; }
    /// <summary>
    /// Resultado de revisar los datos del tablero al armar esta lista: "ok" (todo
    /// alcanzable), "advertencias" (hay páginas que no se pueden cargar con la
    /// definición actual) o "sin_datos" (no hay fuentes todavía para revisar).
    /// </summary>
    public string Estado { get; set; } = "sin_datos";
    // Estado del ciclo de vida.
    public bool Publicado { get; set; }
    /// <summary>
    /// A board can be published and have a draft at the same time. The draft is the pending version
    /// of the published board.
    /// </summary>
    public bool TieneBorrador { get; set; }
    public bool Archivado { get; set; }
    /// <summary>
    /// Last change to the definition, which is separate from Actualizado.
    /// </summary>
    public DateTime? Modificado { get; set; }
    public string? ModificadoPor { get; set; }
}
