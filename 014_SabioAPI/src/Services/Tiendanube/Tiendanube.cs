using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube;

// ═════════════════════════════════ Cronograma ═════════════════════════════════

/// <summary>
/// Sincronización de stock por cronograma. En cada tick recorre las conexiones activas y manda a
/// la cola de salida el alias cuyo último envío cumple el intervalo configurado en sus reglas
/// (entre 5 y 1440 minutos). Arranca y se detiene con la aplicación.
/// </summary>
public sealed class TiendanubeCronograma : BackgroundService
{
    private static readonly TimeSpan Paso = TimeSpan.FromMinutes(1);

    private TiendanubeActivas _activas;
    private TiendanubeConexiones _conexiones;
    private TiendanubeSalida _salida;
    private readonly ConcurrentDictionary<string, DateTime> _ultima = new(StringComparer.OrdinalIgnoreCase);

    public TiendanubeCronograma(TiendanubeActivas activas, TiendanubeConexiones conexiones, TiendanubeSalida salida)
    {
        _activas = activas;
        _conexiones = conexiones;
        _salida = salida;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var reloj = new PeriodicTimer(Paso);
        try
        {
            // The first check happens one minute after startup, not immediately. Cancellation ends
            // the wait, and the catch below treats that as a normal stop.
            while (await reloj.WaitForNextTickAsync(stoppingToken))
            {
                foreach (var alias in _activas.Todas())
                {
                    // Aliases are checked one after another, so a slow rules read delays the
                    // others in the same tick. A failure is logged inside the check and does not
                    // stop the loop.
                    await RevisarAsync(alias, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RevisarAsync(string alias, CancellationToken ct)
    {
        try
        {
            var reglas = await _conexiones.LeerReglasAsync(alias, ct);
            if (!reglas.Activa || !reglas.Cronograma)
            {
                // Dropping the stamp when the schedule is off means that turning it back on starts
                // a fresh interval instead of syncing at once.
                _ultima.TryRemove(alias, out _);
                return;
            }
            var ahora = DateTime.Now;
            // The first time an alias is seen it is stamped with the current time and not queued,
            // so a newly active connection waits one full interval before its first stock sync.
            var ultima = _ultima.GetOrAdd(alias, ahora);
            // The configured minutes are clamped to 5..1440, so a rule of 0 or 2 still waits 5
            // minutes and 3000 waits a day. Because checks run once a minute, a sync can start up
            // to about one minute after the interval is reached.
            if (ahora - ultima < TimeSpan.FromMinutes(Math.Clamp(reglas.CronogramaMinutos, 5, 1440)))
            {
                return;
            }
            // The stamp is updated before queuing, so if queuing throws, this alias waits a full
            // interval before the next attempt.
            _ultima[alias] = ahora;
            _salida.EncolarStock(alias);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Error(ex, "Tiendanube: no se pudo correr el cronograma de stock de {Alias}", alias);
        }
    }
}

// ═════════════════════════════ Envío del pedido ═════════════════════════════

/// <summary>
/// Envío de un pedido de la tienda: costo, opción, si es retiro, dirección, localidad, código
/// postal, quién recibe, seguimiento, estado y el id del despacho.
/// </summary>
public sealed record TiendanubeEnvio(
    decimal Costo,
    string Opcion,
    bool Retiro,
    string Direccion,
    string Localidad,
    string CodigoPostal,
    string Recibe,
    string Seguimiento,
    string UrlSeguimiento,
    string Estado,
    string DespachoId)
{
    /// <summary>
    /// Arma el envío desde la orden. Mandan los fulfillments (el primero da envío, destino,
    /// seguimiento y estado); sin ellos se usan los campos de la orden (shipping_address,
    /// shipping_option, shipping_pickup_type, shipping_cost_customer).
    /// </summary>
    public static TiendanubeEnvio De(JsonObject orden)
    {
        var fulfillments = (orden["fulfillments"] as JsonArray)
            ?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
        var primero = fulfillments.FirstOrDefault();
        var envio = primero?["shipping"] as JsonObject;
        var destino = primero?["destination"] as JsonObject;
        var direccionOrden = orden["shipping_address"] as JsonObject;
        // The shipping cost is the sum of consumer_cost across every fulfillment, and any without
        // a value counts as 0. The order's own cost is used only when no fulfillment has
        // consumer_cost. For example, 1200 and 800 give 2000.
        var costo = fulfillments.Count > 0 && fulfillments.Any(f => f["shipping"]?["consumer_cost"] != null)
            ? fulfillments.Sum(f => TiendanubeMapa.Numero(f["shipping"]?["consumer_cost"]?["value"]) ?? 0)
            : TiendanubeMapa.Numero(orden["shipping_cost_customer"]) ?? 0;
        var direccion = destino != null
            ? TiendanubePedidosErp.Direccion(Texto(destino["street"]), Texto(destino["number"]), Texto(destino["floor"]))
            : TiendanubePedidosErp.Direccion(Texto(direccionOrden?["address"]), Texto(direccionOrden?["number"]),
                Texto(direccionOrden?["floor"]));
        var localidad = destino != null
            ? Unir(Texto(destino["locality"]), Texto(destino["city"]), Texto(destino["province"]?["name"]))
            : Unir(Texto(direccionOrden?["locality"]), Texto(direccionOrden?["city"]), Texto(direccionOrden?["province"]));
        var recibe = Texto(primero?["recipient"]?["name"]) ?? Texto(direccionOrden?["name"]);
        var tracking = Texto(primero?["tracking_info"]?["code"]) ?? Texto(orden["shipping_tracking_number"]);
        var trackingUrl = Texto(primero?["tracking_info"]?["url"]) ?? Texto(orden["shipping_tracking_url"]);
        return new TiendanubeEnvio(
            costo,
            Unir(Texto(envio?["carrier"]?["name"]), Texto(envio?["option"]?["name"]))?.Replace(", ", " · ")
                ?? Texto(orden["shipping_option"]),
            (Texto(envio?["type"]) ?? Texto(orden["shipping_pickup_type"])) == "pickup",
            direccion,
            localidad,
            Texto(destino?["zipcode"]) ?? Texto(direccionOrden?["zipcode"]),
            recibe,
            tracking,
            trackingUrl,
            Texto(primero?["status"]),
            Texto(primero?["id"]));
    }

    /// <summary>
    /// Si la orden no trae fulfillments, lee sus fulfillment-orders de la tienda y los deja en
    /// orden["fulfillments"].
    /// </summary>
    public static async Task CompletarAsync(TiendanubeApiTienda api, JsonObject orden, CancellationToken ct = default)
    {
        // The lookup is skipped only when the first element is an object, so an empty array or one
        // holding non-objects is replaced by the store's fulfillment orders.
        if (orden["fulfillments"] is JsonArray { Count: > 0 } && orden["fulfillments"]![0] is JsonObject)
        {
            return;
        }
        var ordenId = TiendanubeApp.Texto(orden["id"]);
        if (ordenId == null)
        {
            return;
        }
        var respuesta = await api.LeerAsync($"orders/{ordenId}/fulfillment-orders", ct);
        if (respuesta is JsonArray fulfillments)
        {
            // The response is cloned because a JsonNode can belong to only one parent.
            orden["fulfillments"] = fulfillments.DeepClone();
        }
    }

    private static string Texto(JsonNode nodo)
    {
        var texto = TiendanubeApp.Texto(nodo);
        // Empty text becomes null so that each ?? fallback moves on to the next source.
        return texto is { Length: > 0 } ? texto : null;
    }

    private static string Unir(params string[] partes)
    {
        var limpias = partes.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return limpias.Count > 0 ? string.Join(", ", limpias) : null;
    }
}
