/*
 * Keeps AFIP login tickets in memory per alias, certificate CUIT and service, and reuses each one
 * until ten minutes before it expires. A semaphore per key makes sure only one caller runs the
 * factory for that key at a time. Callers that were waiting re-check the cache and reuse the fresh
 * ticket.
 */
using System.Collections.Concurrent;

namespace SabioAPI.Services.Afip
{
    public readonly record struct AfipTokenInfo(string Token, string Sign, DateTime Expiration);

    /// <summary>
    /// Guarda en proceso el ticket AFIP (token/sign) reutilizable hasta su vencimiento.
    /// Clave: alias + CUIT del certificado + servicio (el mismo WSAA por dueño del cert).
    /// </summary>
    public class AfipTokenCache : IAfipTokenCache
    {
        /// <summary>
        /// A ticket that expires in nine minutes already counts as expired and is requested again.
        /// </summary>
        private static readonly TimeSpan Margen = TimeSpan.FromMinutes(10);

        private readonly ConcurrentDictionary<string, AfipTokenInfo> _tokens = new();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

        public async Task<AfipTokenInfo> GetAsync(string alias, long cuit, string servicio, Func<Task<AfipTokenInfo>> factory)
        {
            string key = BuildKey(alias, cuit, servicio);

            if (TryGetVigente(key, out AfipTokenInfo cached))
                return cached;

            var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            // The wait takes no token, so callers wait as long as the factory takes.
            await gate.WaitAsync();
            try
            {
                if (TryGetVigente(key, out cached))
                    return cached;

                // If the factory throws, nothing is stored and the semaphore is still released, so
                // the next caller tries again.
                AfipTokenInfo nuevo = await factory();
                _tokens[key] = nuevo;
                return nuevo;
            }
            finally
            {
                gate.Release();
            }
        }

        private bool TryGetVigente(string key, out AfipTokenInfo info)
        {
            if (_tokens.TryGetValue(key, out info) && info.Expiration.Subtract(Margen) > DateTime.Now)
                return true;

            info = default;
            return false;
        }

        private static string BuildKey(string alias, long cuit, string servicio)
            => $"{alias?.Trim().ToLowerInvariant()}|{cuit}|{servicio?.Trim().ToLowerInvariant()}";
    }
}
