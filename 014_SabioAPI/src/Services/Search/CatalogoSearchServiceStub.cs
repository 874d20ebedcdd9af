/*
 * Implements the catalogue search contract with no backend: indexing completes at once, every
 * search returns an empty list of codes whatever the filters, and availability always reports
 * false.
 */
using Comunes.Models.Stock;

namespace SabioAPI.Services.Search;

public class CatalogoSearchServiceStub : ICatalogoSearchService
{
    public Task EnsureIndexedAsync(string alias, CancellationToken ct = default, bool forceReindex = false)
        => Task.CompletedTask;

    public Task<List<string>> BuscarAsync(string alias, string query, int topK = 20,
        short?  rubr     = null, short?  subr = null, short? marc = null,
        short?  modelo   = null, short? tipoProd = null, short? esliqui = null)
        => Task.FromResult(new List<string>());

    public Task<bool> EstaDisponibleAsync(string alias) => Task.FromResult(false);
}
