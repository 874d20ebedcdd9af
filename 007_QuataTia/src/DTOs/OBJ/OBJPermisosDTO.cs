/*
 * Permission flags PuedeAgregar, PuedeModificar and PuedeEliminar, all false by default, together
 * with their codes.
 */
namespace QuataTia.DTOs.OBJ;

public class OBJPermisosDTO
{
    /// <summary>
    /// CodigoAlta is the only nullable code; the other codes default to empty.
    /// </summary>
    public string? CodigoAlta { get; set; }
    public string CodigoEliminacion { get; set; } = string.Empty;
    public string CodigoModificacion { get; set; } = string.Empty;
    public string CodigoUseCase { get; set; } = string.Empty;
    public bool PuedeAgregar { get; set; }
    public bool PuedeEliminar { get; set; }
    public bool PuedeModificar { get; set; }
}
