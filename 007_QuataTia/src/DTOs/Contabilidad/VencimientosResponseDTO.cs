using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Contabilidad;

public class VencimientosResponseDTO : ResponseModelDTO
{
    public string PageSize { get; set; } = string.Empty;
    public int Pagina { get; set; }
    public string Renglones { get; set; } = string.Empty;
    public int TotalPaginas { get; set; }
    public decimal TotalRenglones { get; set; }
}
