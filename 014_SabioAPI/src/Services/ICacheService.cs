namespace SabioAPI.Services
{
    public interface ICacheService
    {
        /// <summary>
        /// The factory runs only when the key is missing. The absolute and sliding expirations are
        /// both optional.
        /// </summary>
        Task<T> GetOrCreateAsync<T>(string cacheKey, Func<Task<T>> createItem,
                                   TimeSpan? absoluteExpiration = null,
                                   TimeSpan? slidingExpireTime = null);

        /// <summary>
        /// Returns default when the key is absent, so null cannot be told apart from a stored
        /// default.
        /// </summary>
        Task<T?> GetAsync<T>(string key);

        /// <summary>
        /// Guarda un valor sin leer el origen: a diferencia de GetOrCreateAsync, no
        /// descarta el resultado si ya hay uno — quien llama ya lo tiene y sólo lo
        /// precalienta (p.ej. al crear el comprobante, que cada artículo de esa página
        /// se lee en otro request y no encuentra nada todavía).
        /// </summary>
        Task SetAsync<T>(string key, T value, TimeSpan expiration);

        Task RemoveAsync(string key);
        /// <summary>
        /// Removes every key that starts with the prefix. A short prefix can clear much more than
        /// intended.
        /// </summary>
        Task RemoveByPrefixAsync(string prefix);

        /// <summary>Quita del caché las claves de un alias. Devuelve cuántas eran.</summary>
        int RemoveDeAlias(string alias);
    }
}
