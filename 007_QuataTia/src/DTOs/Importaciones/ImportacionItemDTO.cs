/*
 * Holds one list item. Descri and Nombre default to empty, unlike their nullable counterparts in
 * ImportacionCabeceraDTO.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionItemDTO
{
    public string Descri { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public short? Sistema { get; set; }
    public int? Tiprep { get; set; }
    public DateTime? Ultimp { get; set; }
}
