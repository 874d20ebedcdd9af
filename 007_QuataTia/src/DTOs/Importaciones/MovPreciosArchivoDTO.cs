/*
 * One file entry with a Numero, a Nombre and an Orden position.
 */
namespace QuataTia.DTOs.Importaciones;

public class MovPreciosArchivoDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Orden { get; set; }
}
