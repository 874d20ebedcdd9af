/*
 * Contract returning an AfipTokenInfo per alias, CUIT and servicio, with factory supplying it.
 */
namespace SabioAPI.Services.Afip
{
    public interface IAfipTokenCache
    {
        Task<AfipTokenInfo> GetAsync(string alias, long cuit, string servicio, Func<Task<AfipTokenInfo>> factory);
    }
}
