namespace QuataTia.DTOs.Tableros;

/// <summary>
/// What the designer loads to edit a board: the definition, page states, and warnings.
/// </summary>
public class TableroDisenoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
{
    public TableroDefinicionDTO? Tablero { get; set; }
    public Dictionary<string, TableroEstadoPaginaDTO> Estados { get; set; } = new();
    public List<TableroAvisoDTO> Avisos { get; set; } = new();
    /// <summary>
    /// Indica si lo que se edita es un borrador: así la pantalla sabe si seguir editando un
    /// borrador o retomar a uno anterior que sigue en producción. Si no hay borrador, se
    /// edita el tablero publicado y el guardado lo actualiza directo.
    /// </summary>
    public bool EsBorrador { get; set; }
    /// <summary>
    /// Publicado and EsBorrador are independent. Both can be true when a draft sits over a
    /// published board.
    /// </summary>
    public bool Publicado { get; set; }
}

/// <summary>
/// Mensaje que muestra el listado del repositorio cuando algo del tablero no puede
/// cargarse: una fuente que no existe, un seguridad que ya no tiene a dónde mirar.
/// Son avisos: no impiden guardar, pero el usuario se entera en un lugar previsible
/// antes de publicar. La pestaña usa el mismo texto para marcar la página y el visual
/// con problemas. Nivel: "error" (seguridad) o "advertencia" (lo demás).
/// </summary>
public class TableroAvisoDTO
{
    /// <summary>
    /// Defaults to "error". A warning has to set "advertencia" explicitly.
    /// </summary>
    public string Nivel { get; set; } = "error";
    public string Texto { get; set; } = string.Empty;
    /// <summary>
    /// Pagina and Visual are null when the notice applies to the whole board.
    /// </summary>
    public string? Pagina { get; set; }
    public string? Visual { get; set; }
}
