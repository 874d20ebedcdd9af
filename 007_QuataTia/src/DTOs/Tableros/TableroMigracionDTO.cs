using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Lo que sale de mover los tableros guardados con el formato anterior al de ahora.
/// Cada uno queda convertido como borrador; nada sale publicado ni deja de verse
/// en el lugar donde se mostraba antes.
/// </summary>
public class TableroMigracionDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO
{
    /// <summary>
    /// Codes of the converted boards. Each one is now a draft.
    /// </summary>
    public List<string> Codigos { get; set; } = new();

    /// <summary>
    /// Obsolmedornes que no impidieron mover los tableros (por ejemplo, un seguridad
    /// del tablero original que no tenía equivalente claro en lo nuevo).
    /// </summary>
    public List<string> Avisos { get; set; } = new();
}
