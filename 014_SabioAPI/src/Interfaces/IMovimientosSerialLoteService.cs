using QuataTia.DTOs.Stock.Lotes;

namespace SabioAPI.Interfaces;

/// <summary>
/// Trazabilidad de serializados y lotes: movimientos y saldos de stock por producto.
/// </summary>
public interface IMovimientosSerialLoteService
{
    /// <summary>
    /// Lists lots from the given filters.
    /// </summary>
    Task<StockLotesResponseDTO> ListarLotesAsync(StockLotesFiltrosDTO filtros);

    /// <summary>
    /// Para cada nroser pedido, la suma de sus movimientos.
    /// </summary>
    Task<IReadOnlyList<MovSerialLoteSumaDTO>> SumarPorNroserAsync(IReadOnlyCollection<int> nroseres, bool incluirAjustesStock);
}
