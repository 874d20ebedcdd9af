using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace SabioAPI.Services
{
    public class CacheService : ICacheService
    {
        private readonly IMemoryCache _memoryCache;

        // Las claves que sí se guardaron.
        // Al limpiar un alias hay que recorrerlas todas para saber a quién pertenece cada una;
        // IMemoryCache no permite enumerar sus claves.
        private readonly ConcurrentDictionary<string, byte> _claves = new ConcurrentDictionary<string, byte>();

        public CacheService(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public async Task<T> GetOrCreateAsync<T>(
            string       cacheKey,
            Func<Task<T>> createItem,
            TimeSpan?    absoluteExpireTime = default,
            TimeSpan?    slidingExpireTime  = default)
        {
            if (string.IsNullOrWhiteSpace(cacheKey))
                throw new ArgumentException("La clave de cache no puede ser nula o vacía", nameof(cacheKey));

            if (createItem == null)
                throw new ArgumentNullException(nameof(createItem));

            // Two concurrent misses on the same key both run createItem, and the last Set wins.
            if (!_memoryCache.TryGetValue(cacheKey, out T item))
            {
                try
                {
                    // Obtenemos el valor primero sin afectar la caché, por si es vacío o null
                    item = await createItem();

                    // Solo guardar en caché si hay resultados no vacíos
                    if (!ShouldSkipCache(item))
                    {
                        var cacheEntryOptions = new MemoryCacheEntryOptions
                        {
                            // PRIORIDAD: alta para resultados grandes, normal para otros
                            Priority = GetCachePriority<T>(),
                            // Tamaño: estimación conservadora para control de memoria
                            Size = 1
                        };

                        if (absoluteExpireTime.HasValue)
                            cacheEntryOptions.SetAbsoluteExpiration(absoluteExpireTime.Value);

                        if (slidingExpireTime.HasValue)
                            cacheEntryOptions.SetSlidingExpiration(slidingExpireTime.Value);

                        // SizeLimit cuenta entradas, no bytes. Al guardar bytes[], multiplicar Size.
                        if (item is byte[] payload)
                            cacheEntryOptions.Size = System.Math.Max(1, payload.Length / 1024);

                        QuitarClaveAlSalir(cacheEntryOptions);
                        _memoryCache.Set(cacheKey, item, cacheEntryOptions);
                        // Recorded only after Set, so RemoveDeAlias and RemoveByPrefixAsync can
                        // find this key even though IMemoryCache itself lists none.
                        _claves.TryAdd(cacheKey, 0);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return item;
        }

        // No se cachean valores nulos ni vacíos.
        private static bool ShouldSkipCache<T>(T item)
        {
            if (item == null)
                return true;

            // Verificar colecciones vacías
            if (item is ICollection collection && collection.Count == 0)
                return true;

            // Verificar arrays de bytes vacíos
            if (item is byte[] byteArray && byteArray.Length == 0)
                return true;

            // Verificar strings vacíos
            if (item is string str && string.IsNullOrEmpty(str))
                return true;

            return false;
        }

        // Cuando una entrada expira o se desaloja, deja de seguirse su clave.
        private void QuitarClaveAlSalir(MemoryCacheEntryOptions options)
        {
            options.RegisterPostEvictionCallback((key, value, reason, state) =>
            {
                if (reason != EvictionReason.Replaced && key is string clave && !_memoryCache.TryGetValue(clave, out _))
                    _claves.TryRemove(clave, out _);
            });
        }

        private static CacheItemPriority GetCachePriority<T>()
        {
            // Resultados potencialmente grandes → prioridad alta
            if (typeof(T) == typeof(byte[]))
                return CacheItemPriority.High;

            // Resto → prioridad normal
            return CacheItemPriority.Normal;
        }

        public Task<T> GetAsync<T>(string key)
        {
            _memoryCache.TryGetValue(key, out T item);
            return Task.FromResult(item);
        }

        /// <summary>
        /// Unlike GetOrCreateAsync, this stores null and empty values too.
        /// </summary>
        public Task SetAsync<T>(string key, T value, TimeSpan expiration)
        {
            var options = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = expiration,
                Priority = GetCachePriority<T>(),
                Size = 1
            };

            // Misma cuenta que en GetOrCreateAsync: evitar bytes[] como "1 entrada".
            if (value is byte[] payload)
                options.Size = System.Math.Max(1, payload.Length / 1024);

            QuitarClaveAlSalir(options);
            _memoryCache.Set(key, value, options);
            _claves.TryAdd(key, 0);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(string key)
        {
            _memoryCache.Remove(key);
            _claves.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        // Saca de caché las claves de un alias.
        // Una clave pertenece a un alias si contiene el alias "como pieza completa", no como subcadena.
        public int RemoveDeAlias(string alias)
        {
            // A null or blank alias removes nothing, instead of matching every key.
            string buscado = (alias ?? "").Trim();
            if (buscado.Length == 0) return 0;

            int borradas = 0;
            // Enumerating ConcurrentDictionary keys while removing them is allowed and does not
            // throw.
            foreach (string clave in _claves.Keys)
            {
                if (!NombraAlAlias(clave, buscado)) continue;

                _memoryCache.Remove(clave);
                _claves.TryRemove(clave, out _);
                borradas++;
            }

            return borradas;
        }

        // "PreciosXProducto:CUENTA|demo@1" contiene "demo", pero "demo" no es pieza completa
        // (le sigue '@', que no es separador).
        //
        // Se prueban todas las apariciones del alias en la clave, no solo la primera.
        private static readonly char[] SeparadoresDeClave = { ':', '_', '|', '/', '-', '.', ' ' };

        /// <summary>
        /// Case-insensitive. Example with alias "demo": "precios:demo" and "demo_x" match, "demo@1"
        /// and "demostrar" do not.
        /// </summary>
        private static bool NombraAlAlias(string clave, string alias)
        {
            for (int pos = clave.IndexOf(alias, System.StringComparison.OrdinalIgnoreCase);
                 pos >= 0;
                 pos = clave.IndexOf(alias, pos + 1, System.StringComparison.OrdinalIgnoreCase))
            {
                int fin = pos + alias.Length;
                bool izquierdaOk = pos == 0 || System.Array.IndexOf(SeparadoresDeClave, clave[pos - 1]) >= 0;
                bool derechaOk   = fin == clave.Length || System.Array.IndexOf(SeparadoresDeClave, clave[fin]) >= 0;

                if (izquierdaOk && derechaOk) return true;
            }
            return false;
        }

        public Task RemoveByPrefixAsync(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix))
                return Task.CompletedTask;

            foreach (string clave in _claves.Keys)
            {
                // Ordinal and case-sensitive, unlike the alias match, so the prefix must be built
                // exactly as the keys were.
                if (!clave.StartsWith(prefix, System.StringComparison.Ordinal)) continue;

                _memoryCache.Remove(clave);
                _claves.TryRemove(clave, out _);
            }

            return Task.CompletedTask;
        }
    }
}
