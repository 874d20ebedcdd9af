/*
 * Implements the core search contract with no effect: indexing, upsert and delete complete
 * immediately without touching any store, and every search returns an empty list whatever the
 * alias, entity, query or filter.
 */
namespace SabioAPI.Services.Search;

public sealed class CoreSearchNoopService : ICoreSearchService
{
    public Task EnsureAllIndexedAsync(string alias, CancellationToken ct, bool forceReindex)
        => Task.CompletedTask;

    public Task<List<string>> BuscarAsync(
        string alias, string entidad, string query, int topK,
        string? filterBy = null,
        CancellationToken ct = default)
        => Task.FromResult(new List<string>());

    public Task UpsertAsync(string alias, string entidad, object key, CancellationToken ct = default)
        => Task.CompletedTask;

    public Task DeleteAsync(string alias, string entidad, object key, CancellationToken ct = default)
        => Task.CompletedTask;
}
