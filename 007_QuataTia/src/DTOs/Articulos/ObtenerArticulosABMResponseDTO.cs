using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ObtenerArticulosABMResponseDTO : ResponseModelDTO
{
    public string Articulos { get; set; } = string.Empty;
    public string PageSize { get; set; } = string.Empty;
    public int Pagina { get; set; }
    public decimal TotalCount { get; set; }
    public int TotalPages { get; set; }
}
