/*
 * Holds the Libro Diario rows with a TotalAsientos count and decimal TotalDebe and TotalHaber
 * sums.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class LibroDiarioResponseDTO : ResponseModelDTO
{
    public List<LibroDiarioFilaDTO> Filas { get; set; } = new();
    public int TotalAsientos { get; set; }
    public decimal TotalDebe { get; set; }
    public decimal TotalHaber { get; set; }
}
