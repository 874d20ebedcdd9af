/*
 * Holds physical and committed stock; available stock is computed on each read as their
 * difference.
 */
namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Available stock is not clamped at zero: physical 3 and committed 5 give -2.
    /// </summary>
    public record StockInfo
    {
        // FIS
        public int StockFisico { get; init; }
        // COM
        public int StockComprometido { get; init; }
        // DISPONIBLE (SF-SC)
        public int StockDisponible => StockFisico - StockComprometido;
    }
}
