/*
 * Paged article listing reply; next to page size, page number and total count it adds TotalPages,
 * which the price list reply lacks.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ObtenerArticulosABMResponseDTO : ResponseModelDTO
{
    public List<ArticuloABMListadoItemDTO> Articulos { get; set; } = new();
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}
