/*
 * One line of a stock movement request: Ubicar starts at 1, and Stkfis stays null unless a value
 * is supplied.
 */
namespace QuataTia.DTOs.Stock.MovimientosStock;

public class MovStockLineaDTO
{
    public string Codart { get; set; } = string.Empty;
    public string? Descri { get; set; }
    public decimal Cantidad { get; set; }
    public decimal? Stkfis { get; set; }

    // 1 = SI (predeterminado).
    public int Ubicar { get; set; } = 1;

    public string? Serial { get; set; }

    public int Nroser { get; set; }
}
