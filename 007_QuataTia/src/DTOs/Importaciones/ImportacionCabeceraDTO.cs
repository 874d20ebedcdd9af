/*
 * Holds an import header in which every field except Numero is nullable, so any omitted setting
 * arrives as null rather than empty.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionCabeceraDTO
{
    public string? Descri { get; set; }
    public string? Nombre { get; set; }
    public int Numero { get; set; }
    public string? Separa { get; set; }
    public short? Sistema { get; set; }
    public string? Sqlfin { get; set; }
    public int? Tiprep { get; set; }
    public int? Tipvar { get; set; }
    public DateTime? Ultimp { get; set; }
}
