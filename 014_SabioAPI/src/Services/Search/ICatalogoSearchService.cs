/*
 * Catalog search scoped by alias: EnsureIndexedAsync prepares the index (forceReindex rebuilds
 * it), then BuscarAsync returns string hits, topK defaulting to 20.
 */
namespace SabioAPI.Services.Search;

public interface ICatalogoSearchService
{
    Task EnsureIndexedAsync(string alias, CancellationToken ct = default, bool forceReindex = false);

    Task<List<string>> BuscarAsync(string alias, string query, int topK = 20,
        short? rubr = null, short? subr = null, short? marc = null,
        short? modelo = null, short? tipoProd = null, short? esliqui = null);

    Task<bool> EstaDisponibleAsync(string alias);
}
