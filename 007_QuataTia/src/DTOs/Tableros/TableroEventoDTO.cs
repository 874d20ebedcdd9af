namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Un aviso de que el tablero cambió mientras se miraba, o de que el borrador en el que se
/// estaba trabajando terminó en manos de otro. El visor sabe distinguirlos porque son
/// eventos distintos con tratamientos distintos; si mañana agregamos otros (por ejemplo,
/// que cambie quién puede verlo) sigue siendo una sola llamada por tablero.
/// </summary>
public class TableroEventoDTO
{
    /// <summary>"actualizar" o "sustituido". Texto plano: el cliente es JavaScript y
    /// queda igual de claro.</summary>
    public string Tipo { get; set; } = string.Empty;
    /// <summary>
    /// Codigo identifies the board. Pagina and Estado come with a refresh of a single page.
    /// </summary>
    public string? Codigo { get; set; }
    public string? Pagina { get; set; }
    public TableroEstadoPaginaDTO? Estado { get; set; }
    /// <summary>
    /// Version of the board that the event refers to, when one is sent.
    /// </summary>
    public int? Version { get; set; }
    /// <summary>
    /// Who caused the change.
    /// </summary>
    public string? Quien { get; set; }
    /// <summary>
    /// True when the board was removed, so the viewer must stop showing it.
    /// </summary>
    public bool Eliminado { get; set; }
}
