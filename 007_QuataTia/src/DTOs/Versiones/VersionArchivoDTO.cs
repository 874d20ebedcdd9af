/*
 * Describes one entry by Nombre, Tipo and an integer Orden; the strings default to empty.
 */
namespace QuataTia.DTOs.Versiones;

public class VersionArchivoDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Orden { get; set; }
    public string Tipo { get; set; } = string.Empty;
}
