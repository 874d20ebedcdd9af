using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Lo que responde al guardar una página. La definición completa vuelve incluso cuando el
/// guardado falla por una fuente inválida, para que la pestaña siga trabajando sin
/// perder lo que el usuario acababa de hacer sentado frente a ella.
/// </summary>
public class TableroGuardadoDTO : ResponseModelDTO
{
    /// <summary>
    /// Sent back even when saving fails, so the editor keeps its state.
    /// </summary>
    public TableroDefinicionDTO? Tablero { get; set; }
    public List<TableroAvisoDTO> Avisos { get; set; } = new();
}
