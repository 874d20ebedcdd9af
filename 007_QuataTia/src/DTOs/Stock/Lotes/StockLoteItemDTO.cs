/*
 * One stock row per lot: Lote and Fecven may be null, while Stklote defaults to zero.
 */
namespace QuataTia.DTOs.Stock.Lotes;

public class StockLoteItemDTO
{
    public int Nroser { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string? Lote { get; set; }
    public DateTime? Fecven { get; set; }
    public decimal Stklote { get; set; }
}
