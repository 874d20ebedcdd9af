namespace SabioAPI.Services.Search;

/// <summary>
/// Search across several entities for one alias, where entidad picks the collection.
/// </summary>
public interface ICoreSearchService
{
    /// <summary>
    /// Indexes every entity for the alias; forceReindex rebuilds even indexed ones.
    /// </summary>
    Task EnsureAllIndexedAsync(string alias, CancellationToken ct, bool forceReindex);

    /// <summary>
    /// filterBy is passed as a filter expression; null means no filter, and topK caps the keys
    /// returned.
    /// </summary>
    Task<List<string>> BuscarAsync(string alias, string entidad, string query, int topK,
        string? filterBy = null, CancellationToken ct = default);

    /// <summary>
    /// Trae donde esté la entidad y manda el registro. La llaman los save en cuanto uno se
    /// graba o se desactiva, para que el índice quede parejo sin esperar al rearranque ni al
    /// intervalo del refresco.
    /// </summary>
    Task UpsertAsync(string alias, string entidad, object key, CancellationToken ct = default);

    /// <summary>
    /// Saca del índice el registro que acabas de desactivar. El Upsert lo traería igual porque
    /// el check solo trabaja sobre las activas: hay que borrarlo o queda colgado.
    /// </summary>
    Task DeleteAsync(string alias, string entidad, object key, CancellationToken ct = default);
}
