using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// La propuesta de tablero de un solo clic: lo que le proponemos a quien diseña
/// cuando todavía no mira un tablero concreto, para que vea un trabajo armado y
/// decida si lo guarda tal cual o lo retoca.
/// </summary>
public class TableroPropuestaDTO
{
    /// <summary>
    /// Identifier of the proposal. It is separate from Codigo, which the board gets if the proposal
    /// is saved.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Publicado { get; set; }
    /// <summary>
    /// Destination where the board would be shown. It may be null.
    /// </summary>
    public string? AliasDestino { get; set; }
    public TableroAspectoDTO? Aspecto { get; set; }
    /// <summary>
    /// Target devices. It defaults to "ambos", the same as TableroResumenDTO.
    /// </summary>
    public string Dispositivos { get; set; } = "ambos";
    /// <summary>
    /// Short lines describing what the proposal contains.
    /// </summary>
    public List<string> Resumen { get; set; } = new();
    public List<TableroAvisoDTO> Avisos { get; set; } = new();
    /// <summary>
    /// Blocks of the preview, placed with X, Y, W and H on a grid.
    /// </summary>
    public List<TableroMiniaturaDTO> Miniatura { get; set; } = new();
}

/// <summary>
/// Cada bloque de la miniatura de la propuesta, ubicado en una grilla.
/// </summary>
public class TableroMiniaturaDTO
{
    /// <summary>
    /// Visual type of the block, one of the TableroVisualTipos codes.
    /// </summary>
    public string Tipo { get; set; } = string.Empty;
    /// <summary>Encabezado, truncado a lo que cabe en el tarjetón.</summary>
    public string? Titulo { get; set; }
    /// <summary>Columna 0-based en la grilla.</summary>
    public int X { get; set; }
    /// <summary>Fila 0-based.</summary>
    public int Y { get; set; }
    /// <summary>Columnas ocupadas.</summary>
    public int W { get; set; }
    /// <summary>Filas ocupadas.</summary>
    public int H { get; set; }
    /// <summary>
    /// Colour of the block. It may be null.
    /// </summary>
    public string? Color { get; set; }
}
