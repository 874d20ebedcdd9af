/*
 * Keeps Web Push subscriptions in memory as a map from alias to user id to a list of records, and
 * mirrors the whole map to a JSON file under the public path. The constructor loads the file once.
 * Each write method takes the same lock, changes the map, and rewrites the full file only when
 * something actually changed. Reads also take the lock and return new lists, so callers can
 * iterate while other threads register or remove endpoints. Aliases are normalized by Clave before
 * every lookup.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp;

/// <summary>
/// Suscripciones Web Push en archivo JSON (<c>crm-webpush-subscriptions.json</c>).
/// Se cargan al crear el store y se guardan en cada cambio.
/// </summary>
public class WebPushSubscriptionStore : IWebPushSubscriptionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _filePath;
    private readonly object _lock = new();
    /// <summary>
    /// Maps an alias key (from Clave) to a user id and then to that user's subscriptions. It is
    /// only touched while holding _lock.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, List<WebPushSubscriptionRecord>>> _porAlias;

    public WebPushSubscriptionStore()
    {
        _filePath = Path.Combine(FuncionesComunes.PUBLIC_PATH, "crm-webpush-subscriptions.json");
        _porAlias = Cargar(_filePath);
    }

    public void Guardar(string alias, int userId, WebPushSubscribeRequestDTO subscription)
    {
        bool esApp = PushFcm.EsDeApp(subscription.Endpoint);
        // An endpoint is always required. Browser subscriptions also need both encryption keys,
        // while app endpoints may arrive without them. Incomplete input is dropped silently:
        // nothing is stored and nothing is written.
        if (string.IsNullOrWhiteSpace(subscription.Endpoint)
            || (!esApp && (string.IsNullOrWhiteSpace(subscription.Keys?.P256dh) || string.IsNullOrWhiteSpace(subscription.Keys?.Auth))))
        {
            return;
        }

        lock (_lock)
        {
            string aliasKey = Clave(alias);
            if (!_porAlias.TryGetValue(aliasKey, out Dictionary<int, List<WebPushSubscriptionRecord>>? porUsuario))
            {
                // Missing alias and user buckets are created on demand, so a first registration
                // needs no setup.
                porUsuario = [];
                _porAlias[aliasKey] = porUsuario;
            }

            if (!porUsuario.TryGetValue(userId, out List<WebPushSubscriptionRecord>? lista))
            {
                lista = [];
                porUsuario[userId] = lista;
            }

            if (esApp)
            {
                // El mismo dispositivo de la app queda inscripto una sola vez en el alias,
                // aunque antes lo hubiera registrado otro usuario.
                foreach (var entre in porUsuario.Values)
                {
                    entre.RemoveAll(s => string.Equals(s.Endpoint, subscription.Endpoint, StringComparison.Ordinal));
                }
            }

            // Registering the same endpoint again for the same user replaces the old record
            // instead of adding a duplicate, which refreshes its keys and UpdatedAtUtc.
            lista.RemoveAll(s => string.Equals(s.Endpoint, subscription.Endpoint, StringComparison.Ordinal));

            lista.Add(new WebPushSubscriptionRecord
            {
                UserId = userId,
                Endpoint = subscription.Endpoint.Trim(),
                P256dh = subscription.Keys?.P256dh?.Trim() ?? string.Empty,
                Auth = subscription.Keys?.Auth?.Trim() ?? string.Empty,
                UserAgent = subscription.UserAgent,
                UpdatedAtUtc = DateTime.UtcNow
            });
            // This runs inside the lock, so two writers never write the file at once. A failed
            // write is only logged, and the in-memory change stays.
            GuardarArchivo();
        }
    }

    public bool Eliminar(string alias, int userId, string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        lock (_lock)
        {
            if (!_porAlias.TryGetValue(Clave(alias), out Dictionary<int, List<WebPushSubscriptionRecord>>? porUsuario)
                || !porUsuario.TryGetValue(userId, out List<WebPushSubscriptionRecord>? lista))
            {
                return false;
            }

            // Comparing the count before and after shows whether the endpoint was there. The file
            // is rewritten only on a real removal, and false also covers an unknown alias, user or
            // endpoint.
            int antes = lista.Count;
            lista.RemoveAll(s => string.Equals(s.Endpoint, endpoint, StringComparison.Ordinal));
            bool cambio = lista.Count < antes;
            if (cambio)
            {
                GuardarArchivo();
            }

            return cambio;
        }
    }

    public IReadOnlyList<WebPushSubscriptionRecord> ObtenerPorUsuario(string alias, int userId)
    {
        lock (_lock)
        {
            if (!_porAlias.TryGetValue(Clave(alias), out Dictionary<int, List<WebPushSubscriptionRecord>>? porUsuario))
            {
                return Array.Empty<WebPushSubscriptionRecord>();
            }

            if (!porUsuario.TryGetValue(userId, out List<WebPushSubscriptionRecord>? lista))
            {
                return Array.Empty<WebPushSubscriptionRecord>();
            }

            // Returns a copy of the list, so the caller neither sees nor races with later changes
            // made under the lock.
            return lista.ToList();
        }
    }

    public IReadOnlyList<WebPushSubscriptionRecord> ObtenerPorAlias(string alias)
    {
        lock (_lock)
        {
            if (!_porAlias.TryGetValue(Clave(alias), out Dictionary<int, List<WebPushSubscriptionRecord>>? porUsuario))
            {
                return Array.Empty<WebPushSubscriptionRecord>();
            }

            // Flattens every user of the alias into one list. An app endpoint shows up once here,
            // because Guardar removed it from the other users when it was registered.
            return porUsuario.Values.SelectMany(v => v).ToList();
        }
    }

    public void EliminarEndpoint(string alias, string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return;
        }

        lock (_lock)
        {
            if (!_porAlias.TryGetValue(Clave(alias), out Dictionary<int, List<WebPushSubscriptionRecord>>? porUsuario))
            {
                return;
            }

            // Unlike Eliminar, this removes the endpoint from every user of the alias, regardless
            // of which user registered it.
            bool cambio = false;
            foreach (List<WebPushSubscriptionRecord> lista in porUsuario.Values)
            {
                cambio |= lista.RemoveAll(s => string.Equals(s.Endpoint, endpoint, StringComparison.Ordinal)) > 0;
            }

            if (cambio)
            {
                GuardarArchivo();
            }
        }
    }

    private static string Clave(string alias)
    {
        // Null becomes empty, so a null alias shares the bucket of an empty one, and " Ventas "
        // and "ventas" give the same key.
        return (alias ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static Dictionary<string, Dictionary<int, List<WebPushSubscriptionRecord>>> Cargar(string filePath)
    {
        try
        {
            // A missing file, a null result or an unreadable file all start from an empty map. A
            // read error is logged, and the store keeps running with no subscriptions.
            if (!File.Exists(filePath))
            {
                return new Dictionary<string, Dictionary<int, List<WebPushSubscriptionRecord>>>(StringComparer.OrdinalIgnoreCase);
            }

            string json = File.ReadAllText(filePath);
            Dictionary<string, Dictionary<int, List<WebPushSubscriptionRecord>>>? data =
                JsonSerializer.Deserialize<Dictionary<string, Dictionary<int, List<WebPushSubscriptionRecord>>>>(json);
            return data ?? new Dictionary<string, Dictionary<int, List<WebPushSubscriptionRecord>>>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[WebPush] No se pudo leer {Archivo}", filePath);
            return new Dictionary<string, Dictionary<int, List<WebPushSubscriptionRecord>>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void GuardarArchivo()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_filePath);
            // Creates the folder when it doesn't exist yet, so the first save doesn't fail on the
            // missing directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Serializes the whole map every time, indented through JsonOptions. The integer user
            // ids become JSON property names.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_porAlias, JsonOptions));
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "[WebPush] No se pudo guardar {Archivo}", _filePath);
        }
    }
}
