/*
 * Carries a Nombre, a Numero and a Bytes size held as a long.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionSubidaRequestDTO
{
    public long Bytes { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
}
