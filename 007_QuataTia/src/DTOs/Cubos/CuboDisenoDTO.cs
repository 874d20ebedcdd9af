/*
 * Extends ResponseModelDTO with one design: its number and name, the cube as a code string plus
 * its name, a pivot layout and a warnings list. Layout has no initializer and starts null, while
 * Avisos starts as an empty list.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboDisenoDTO : ResponseModelDTO
{
    public List<string> Avisos { get; set; } = new();
    public string Cubo { get; set; } = string.Empty;
    public PivotLayoutDTO Layout { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string NombreCubo { get; set; } = string.Empty;
    public int Numero { get; set; }
}
