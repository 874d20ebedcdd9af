/*
 * Holds a value for one Detimp and Numcam pair. Valor is nullable.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionCampoADefinirValorDTO
{
    public int Detimp { get; set; }
    public int Numcam { get; set; }
    public string? Valor { get; set; }
}
