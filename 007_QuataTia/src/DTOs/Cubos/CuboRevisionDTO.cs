/*
 * One check result on a cube: a code, the affected column, a message, a severity level and a
 * Corregible flag.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboRevisionDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Columna { get; set; } = string.Empty;
    public bool Corregible { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public CuboRevisionNivel Nivel { get; set; }
}
