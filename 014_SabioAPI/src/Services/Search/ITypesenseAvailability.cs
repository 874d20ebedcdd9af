/*
 * Exposes the Typesense URL plus an async check returning true/false.
 */
namespace SabioAPI.Services.Search;

public interface ITypesenseAvailability
{
    string Url { get; }
    Task<bool> CheckAsync(CancellationToken cancellationToken = default);
}
