using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class LibroDiarioResponseDTO : ResponseModelDTO
{
    public List<LibroDiarioFilaDTO> Filas { get; set; } = new();
    public int TotalAsientos { get; set; }
    public int TotalDebe { get; set; }
    public int TotalHaber { get; set; }
}
