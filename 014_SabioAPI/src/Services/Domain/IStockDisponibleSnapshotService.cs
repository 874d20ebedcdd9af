/*
 * An async read keyed by alias and depositos, and a synchronous void call per alias and codart.
 */
namespace SabioAPI.Services.Domain
{
    public interface IStockDisponibleSnapshotService
    {
        Task<StockDisponibleSnapshot> ObtenerAsync(string alias, List<short> depositos);
        void MarcarArticuloDesactualizado(string alias, string codart);
    }
}
