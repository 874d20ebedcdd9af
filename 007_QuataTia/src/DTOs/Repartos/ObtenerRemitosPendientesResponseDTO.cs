using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ObtenerRemitosPendientesResponseDTO : ResponseModelDTO
{
    public string PageSize { get; set; } = string.Empty;
    public int Pagina { get; set; }
    public string Remitos { get; set; } = string.Empty;
    public decimal TotalCount { get; set; }
    public int TotalPages { get; set; }
}
