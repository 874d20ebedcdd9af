/*
 * Declares business lookups: whether a numeric id exists, and resolving the id from an alias.
 */
namespace SabioAPI.Interfaces
{
    public interface IBusinessService
    {
        Task<bool> ExistBusinessAsync(int id);

        Task<int> GetBusinessIdAsync(string Alias);
    }
}
