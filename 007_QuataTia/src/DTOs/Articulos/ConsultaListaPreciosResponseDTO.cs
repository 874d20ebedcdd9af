/*
 * Paged reply of the price list query: one page of items plus page size, page number and total
 * count.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Articulos;

public class ConsultaListaPreciosResponseDTO : ResponseModelDTO
{
    public List<ConsultaListaPreciosItemDTO> Items { get; set; } = new();
    public int PageSize { get; set; }
    public int Pagina { get; set; }
    public int TotalCount { get; set; }
}
