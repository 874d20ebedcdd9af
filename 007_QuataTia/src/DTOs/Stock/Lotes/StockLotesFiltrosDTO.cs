/*
 * Filter and paging input; when no values are sent, paging starts at page 1 with 50 rows.
 */
namespace QuataTia.DTOs.Stock.Lotes;

public class StockLotesFiltrosDTO
{
    public string? SearchText { get; set; }
    public string? Codart { get; set; }
    public int Pagina { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
