/*
 * Stock figures and logistics fields of one article, non-null in the detail view and nullable as
 * StockActual on the card.
 */
namespace QuataTia.DTOs.Articulos;

public class ArticuloABMStockDTO
{
    public decimal StockFisico { get; set; }
    public decimal StockComprometido { get; set; }
    public decimal StockDisponible { get; set; }
    public decimal StockAIngresar { get; set; }
    public decimal NivelMinimo { get; set; }
    public decimal NivelReposicion { get; set; }
    public decimal NivelOptimo { get; set; }
    /// <summary>
    /// Unlike on the card, the level, weight and volume fields here are non-null decimals, while
    /// Codmtx, Codafi and Remcar are nullable strings.
    /// </summary>
    public List<ArticuloABMStockDepositoDTO> StockPorDepositos { get; set; } = new();
    public string? Codmtx { get; set; }
    public string? Codafi { get; set; }
    public string? Remcar { get; set; }
    public decimal Peso { get; set; }
    public decimal Volumen { get; set; }
    public bool AptoWebTienda { get; set; }
    public int NivelDestacado { get; set; }
    public bool PickingOtrasUbicaciones { get; set; }
    public int WooCommerceId { get; set; }
}
