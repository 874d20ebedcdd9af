/*
 * Paged lot response that adds the page number, page size and item list to the base response
 * fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Stock.Lotes;

public class StockLotesResponseDTO : ResponseModelDTO
{
    public int Pagina { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Starts as an empty list, so a page with no lots still returns a non-null Items.
    /// </summary>
    public List<StockLoteItemDTO> Items { get; set; } = new();
}
