/*
 * Holds one pair of strings, Origen and Destino, both empty by default.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionReemplazoDTO
{
    public string Destino { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
}
