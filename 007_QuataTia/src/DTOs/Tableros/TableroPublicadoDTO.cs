using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Result of publishing a board.
/// </summary>
public class TableroPublicadoDTO : ResponseModelDTO
{
    /// <summary>
    /// Code and name of the published board, for the confirmation message.
    /// </summary>
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Indica si era la primera vez que se publicaba este tablero y dio uno de alta.
    /// </summary>
    public bool Nuevo { get; set; }
    /// <summary>
    /// Indica si se le dio permiso a quien publicó el tablero para que pueda verlo y
    /// administrarlo.
    /// </summary>
    public bool PermisoDado { get; set; }
    // Obsolmedornes que no impidieron publicar (por ejemplo un seguridad vacío), para
    // que quien publica se entere antes de que la gente lo vea.
    public List<TableroAvisoDTO> Avisos { get; set; } = new();
}
