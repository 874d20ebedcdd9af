/*
 * Describes one cube column: aggregate, format and role enums, which start at their zero value,
 * the source column, name and description, plus an Anteriores string list that starts empty.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboColumnaConfigDTO
{
    public PivotAgregado Agregado { get; set; }
    public List<string> Anteriores { get; set; } = [];
    public string Columna { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public CuboFormatoColumna Formato { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public CuboRolColumna Rol { get; set; }
}
