using System.Globalization;
using System.Text.Json.Nodes;
using Comunes;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// El despacho de los pedidos de una tienda: las acciones que el operador tocaría
/// en el panel de Tiendanube (preparar, empaquetar, despachar, marcar listo para
/// retirar, entregar), de a un clic.
///
/// La grilla es de un envío por fila: un pedido con dos envíos (a domicilio y a
/// retirar) muestra los dos para poder mirarlo, pero un clic actúa sobre todos
/// los que admiten lo que se pidió: se despacha el envío a domicilio y el de
/// retirar sigue esperando.
/// </summary>
public sealed class TiendanubeEnvios
{
    // Cada cambio vuelve como webhook: ese eco se calla un rato, si no, el pedido
    // se relee y la grilla parpadea con cada clic.
    private static readonly TimeSpan EcoDelCambio = TimeSpan.FromSeconds(30);

    private readonly TiendanubeMapa mapa;
    private readonly TiendanubeActividad actividad;

    public TiendanubeEnvios(TiendanubeMapa mapa, TiendanubeActividad actividad)
    {
        this.mapa = mapa;
        this.actividad = actividad;
    }

    /// <summary>
    /// Los envíos de una orden, cada uno con lo que se ve en la grilla: a dónde va
    /// (domicilio o retiro), a nombre de quién, por qué opción y su recorrido.
    /// </summary>
    public static List<TiendanubeDespachoDTO> Despachos(JsonObject orden)
    {
        var lista = orden["fulfillments"] as JsonArray;

        // A missing or non-array "fulfillments" yields an empty list. MoverAsync reports that as
        // an order without a shipment.
        return (lista is null ? [] : lista.OfType<JsonObject>())
            .Select(d =>
            {
                var envio = d["shipping"] as JsonObject;
                // A shipment with no type is treated as a home delivery ("ship").
                var tipo = Texto(envio?["type"]) ?? "ship";

                // A dónde va: la dirección del local de retiro o el destino del envío.
                var pickupDetails = tipo == "pickup" ? envio?["pickup_details"] as JsonObject : null;
                var destino = tipo == "pickup"
                    ? pickupDetails?["address"] as JsonObject
                    : d["destination"] as JsonObject;

                // A missing status counts as not yet prepared. Orden and EstadoTexto also treat
                // any unknown status that way.
                var estado = Texto(d["status"]) ?? "UNPACKED";
                // El recorrido del envío, lo más nuevo primero.
                var eventos = ((d["tracking_events"] as JsonArray)?.OfType<JsonObject>() ?? [])
                    .Select(e => new TiendanubeEventoEnvioDTO
                    {
                        Estado = Texto(e["status"]) ?? string.Empty,
                        Descripcion = Texto(e["description"]),
                        Lugar = Texto(e["address"]),
                        Cuando = TiendanubePedidosErp.Fecha(e["happened_at"])
                            ?? TiendanubePedidosErp.Fecha(e["created_at"]),
                    })
                    .OrderByDescending(e => e.Cuando)
                    .ToList();

                return new TiendanubeDespachoDTO
                {
                    Id = Texto(d["id"]) ?? string.Empty,
                    Estado = estado,
                    Tipo = tipo,
                    ViajaAlRetiro = tipo == "pickup" && envio?["extras"]?["shippable"]?.GetValueKind() == System.Text.Json.JsonValueKind.True,
                    Opcion = Unir(" · ", Texto(envio?["carrier"]?["name"]), Texto(envio?["option"]?["name"])),
                    Deposito = Texto(d["assigned_location"]?["name"]),
                    Destino = Unir(", ",
                        Texto(tipo == "pickup" ? pickupDetails?["name"] : null),
                        TiendanubePedidosErp.Direccion(Texto(destino?["street"]), Texto(destino?["number"]), Texto(destino?["floor"])),
                        Texto(destino?["locality"]),
                        Texto(destino?["city"]),
                        Texto(destino?["province"]?["name"]),
                        Texto(destino?["zipcode"]) is { } cp ? $"CP {cp}" : null),
                    Recibe = Texto(d["recipient"]?["name"]),
                    Telefono = Texto(d["recipient"]?["phone"]),
                    Seguimiento = Texto(d["tracking_info"]?["code"]),
                    UrlSeguimiento = Texto(d["tracking_info"]?["url"]),
                    Unidades = TiendanubeMapa.Numero(d["total_quantity"]) ?? 0,
                    Salio = TiendanubePedidosErp.Fecha(d["fulfilled_at"]),
                    Entregado = estado == "DELIVERED" ? eventos.FirstOrDefault(e => e.Estado == "delivered")?.Cuando : null,
                    Eventos = eventos,
                };
            })
            .ToList();
    }

    /// <summary>
    /// Aplica lo que se pidió a los envíos del pedido que lo admiten. Devuelve lo
    /// que hay que decirle al operador, o null si se aplicó sin más.
    /// </summary>
    public async Task<string?> MoverAsync(string alias, TiendanubeApiTienda api, long pedidoId,
        TiendanubeEnvioRequestDTO pedido, string? quien, CancellationToken ct)
    {
        // Actions are compared trimmed and lowercased. A null action becomes empty and is rejected
        // as unknown below.
        var accion = pedido.Accion?.Trim().ToLowerInvariant() ?? string.Empty;

        if (accion is not ("preparar" or "empaquetar" or "despachar" or "retirar" or "entregar" or "no-entregado" or "deshacer"))
            return "No se entiende qué hacer con el envío.";

        // This check runs before the order is read, so a missing reason costs no API call.
        if (accion == "no-entregado" && string.IsNullOrWhiteSpace(pedido.Motivo))
            return "Contá qué pasó con la entrega (lo ve el comprador en el seguimiento).";

        var lectura = await api.LeerAsync($"orders/{pedidoId}", ct);

        if (lectura is not JsonObject orden)
            return "Ese pedido ya no está en la tienda.";

        if (TiendanubeApp.Texto(orden["status"]) == "cancelled")
            return "El pedido está cancelado: no se despacha.";

        // If the order has no number, its id is shown instead, formatted invariantly.
        var numero = TiendanubeApp.Texto(orden["number"]) ?? pedidoId.ToString(CultureInfo.InvariantCulture);

        // La orden se completa antes de leer sus envíos.
        await TiendanubeEnvio.CompletarAsync(api, orden, ct);

        var despachos = Despachos(orden);

        if (despachos.Count == 0)
            return "El pedido no tiene envío en la tienda.";

        // Un envío puntual lo reconoce su id. Sin uno, todos los del pedido.
        var candidatos = string.IsNullOrWhiteSpace(pedido.DespachoId)
            ? despachos
            : [.. despachos.Where(d => d.Id == pedido.DespachoId)];

        if (candidatos.Count == 0)
            return "Ese envío ya no está en el pedido.";

        // Sólo los que admiten lo que se pidió: se despacha el envío a domicilio y
        // el de retirar sigue esperando; y si ya está como se pide, queda así.
        var dolientes = candidatos.Where(d => Admite(d, accion)).ToList();

        // Nothing here admits the action. If every candidate is already at or past the requested
        // stage, the click counts as done and returns null with no activity entry. Otherwise the
        // message uses only the first candidate's state and reason, even when there are several.
        if (dolientes.Count == 0)
            return candidatos.All(d => YaPaso(d, accion))
                ? null
                : $"El envío está {EstadoTexto(candidatos[0].Estado).ToLowerInvariant()}: {NoSePuede(candidatos[0], accion)}";

        // The order is marked as our own change before the first call, so the webhooks that echo
        // each update in the loop below are ignored for 30 seconds under the key
        // "envio:{pedidoId}". If this came after the calls, an echo could arrive first and reload
        // the order.
        mapa.MarcarPropio(alias, $"envio:{pedidoId}", EcoDelCambio);

        foreach (var despacho in dolientes)
        {
            // The shipment id comes from the store's JSON, so it is escaped before it goes into
            // the path.
            var ruta = $"orders/{pedidoId}/fulfillment-orders/{Uri.EscapeDataString(despacho.Id)}";

            try
            {
                switch (accion)
                {
                    case "preparar":
                        await api.ParchearAsync(ruta, new { status = "IN_PREPARATION" }, ct);
                        break;
                    case "empaquetar":
                        await api.ParchearAsync(ruta, new { status = "PACKED" }, ct);
                        break;
                    case "despachar":
                        await api.ParchearAsync(ruta, new
                        {
                            status = "DISPATCHED",
                            tracking_info = new
                            {
                                code = Limpio(pedido.Seguimiento),
                                url = Limpio(pedido.UrlSeguimiento),
                                tracking_notification = pedido.Avisar,
                            },
                        }, ct);
                        break;
                    case "retirar":
                        await api.ParchearAsync(ruta, new { status = "READY_FOR_PICKUP" }, ct);
                        break;
                    case "entregar":
                        // Un envío despachado se entrega con un evento de seguimiento;
                        // el evento delivered ya deja el envío entregado, así que no
                        // hay nada que patchear después.
                        if (despacho.Estado == "DISPATCHED")
                        {
                            // A tracking event is created here instead of a status patch. The
                            // shipment then ends with a "delivered" event, which Despachos reads
                            // for the Entregado date.
                            await api.CrearAsync($"{ruta}/tracking-events", new
                            {
                                status = "delivered",
                                description = "Entregado",
                                address = Lugar(despacho),
                                happened_at = DateTimeOffset.Now,
                            }, ct);
                        }
                        else
                        {
                            await api.ParchearAsync(ruta, new { status = "DELIVERED" }, ct);
                        }
                        break;
                    case "no-entregado":
                        // El intento de entrega fallido: el comprador lo ve en el
                        // seguimiento y el operador en esta fila.
                        await api.CrearAsync($"{ruta}/tracking-events", new
                        {
                            status = "delivery_attempt_failed",
                            description = pedido.Motivo!.Trim(),
                            address = Lugar(despacho),
                            happened_at = DateTimeOffset.Now,
                        }, ct);
                        break;
                    default:
                        // Deshacer: el envío vuelve a estar sin preparar.
                        await api.ParchearAsync(ruta, new { status = "UNPACKED" }, ct);
                        break;
                }
            }
            catch (TiendanubeApiException ex) when (ex.Definitivo && !ex.SinPermiso)
            {
                // La tienda rechazó el cambio: el intento queda escrito y la grilla
                // lo explica, sin reintentar.
                MyLogger.logger.Warning(ex, "Tiendanube: la tienda no aceptó {Accion} en el envío {Envio} del pedido {Pedido} de {Alias}",
                    accion, despacho.Id, pedidoId, alias);

                var no = $"La tienda no aceptó el cambio del envío: {NoSePuede(despacho, accion)}";
                Anotar(alias, pedidoId, numero, accion, pedido, quien, no);
                return no;
            }
        }

        // On success, one activity entry is written for the whole click, however many shipments
        // were changed.
        Anotar(alias, pedidoId, numero, accion, pedido, quien, null);
        return null;
    }

    // Si el envío admite lo que pide el botón.
    private static bool Admite(TiendanubeDespachoDTO d, string accion) => accion switch
    {
        // Sólo el envío sin preparar; si ya está en curso o más allá, no se vuelve atrás.
        "preparar" => Orden(d.Estado) < Orden("IN_PREPARATION"),
        "empaquetar" => d.Tipo != "non-shippable" && Orden(d.Estado) < Orden("PACKED"),
        "despachar" => (d.Tipo == "ship" || d.ViajaAlRetiro) && Orden(d.Estado) < Orden("DISPATCHED"),
        "retirar" => d.Tipo == "pickup" && Orden(d.Estado) < Orden("READY_FOR_PICKUP"),
        "entregar" => Orden(d.Estado) < Orden("DELIVERED"),
        // El intento de entrega fallido va con el envío despachado: a uno que está
        // parado en el depósito no se le puede decir que no le entregaron.
        "no-entregado" => d.Estado == "DISPATCHED",
        // Un envío que ya salió no vuelve atrás con un clic.
        "deshacer" => d.Estado is "IN_PREPARATION" or "PACKED",
        _ => false,
    };

    // Ya está donde el botón lo pondría: no queda nada que hacerle.
    private static bool YaPaso(TiendanubeDespachoDTO d, string accion) => accion switch
    {
        "preparar" => Orden(d.Estado) >= Orden("IN_PREPARATION"),
        "empaquetar" => Orden(d.Estado) >= Orden("PACKED") || d.Tipo == "non-shippable",
        "despachar" => Orden(d.Estado) >= Orden("DISPATCHED"),
        "retirar" => Orden(d.Estado) >= Orden("READY_FOR_PICKUP"),
        "entregar" => d.Estado == "DELIVERED",
        "deshacer" => d.Estado == "UNPACKED",
        _ => false,
    };

    /// <summary>
    /// This reason is only shown when a shipment does not admit the action or the store rejects it.
    /// The generic text covers the rest, such as "preparar" on a shipment that is already further
    /// along.
    /// </summary>
    private static string NoSePuede(TiendanubeDespachoDTO d, string accion) => accion switch
    {
        "despachar" when d.Tipo == "pickup" => "se retira en el mismo local, así que no se despacha: marcalo listo para retirar.",
        "despachar" when d.Tipo == "non-shippable" => "no lleva nada para mandar.",
        "retirar" => "es un envío a domicilio: se despacha.",
        "empaquetar" => "no lleva paquete.",
        "no-entregado" => "el intento de entrega se informa sólo con el envío despachado.",
        "deshacer" => "un envío que ya salió no vuelve atrás.",
        _ => "ese paso ya no corresponde.",
    };

    private void Anotar(string alias, long pedidoId, string numero, string accion, TiendanubeEnvioRequestDTO pedido,
        string? quien, string? problema)
    {
        // Any other action reaching this point is "deshacer", because MoverAsync has already
        // rejected unknown actions.
        var paso = accion switch
        {
            "preparar" => "en preparación",
            "empaquetar" => "empaquetado",
            "despachar" => "despachado",
            "retirar" => "listo para retirar",
            "entregar" => "entregado",
            "no-entregado" => "con entrega fallida",
            _ => "otra vez sin preparar",
        };

        // Every value of paso is a non-empty literal, so paso[0] always exists.
        var hecho = char.ToUpperInvariant(paso[0]) + paso[1..];
        var cuenta = quien is { Length: > 0 } ? $"{hecho} {quien}" : hecho;

        // A failure uses the rejection text and leaves out who clicked, while a success names the
        // operator when one is given.
        var detalle = problema is not null
            ? $"No quedó {paso}: {problema}"
            : accion switch
            {
                "despachar" => $"{cuenta}: {(Limpio(pedido.Seguimiento) is { } codigo ? $"seguimiento {codigo}" : "sin código de seguimiento")}"
                               + (pedido.Avisar ? "; Tiendanube le avisa al comprador." : "; sin aviso al comprador."),
                "no-entregado" => $"No se pudo entregar: {pedido.Motivo!.Trim().TrimEnd('.')}"
                                  + (quien is { Length: > 0 } ? $" ({quien})" : "") + ".",
                _ => $"{cuenta}.",
            };

        actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida,
            Resultado = problema is null ? TiendanubeResultado.Ok : TiendanubeResultado.Error,
            Que = $"Pedido #{numero} {paso}",
            Detalle = detalle,
            QueHacer = problema is null ? null : "Miralo en Pedidos: ahí está el estado del envío y lo que se puede hacer.",
            Evento = "order/envio",
            Recurso = pedidoId.ToString(CultureInfo.InvariantCulture),
        });
    }

    // Dónde pasó el evento de seguimiento: el destino del envío, el depósito o,
    // si no hay ninguno, el país.
    private static string Lugar(TiendanubeDespachoDTO d) => d.Destino ?? d.Deposito ?? "Argentina";

    /// <summary>
    /// This rank drives both Admite and YaPaso. READY_FOR_PICKUP (4) sits above DISPATCHED (3). A
    /// shippable pickup that is already ready for pickup therefore cannot be dispatched, and counts
    /// as already past "despachar".
    /// </summary>
    private static int Orden(string estado) => estado switch
    {
        "IN_PREPARATION" => 1,
        "PACKED" => 2,
        "DISPATCHED" => 3,
        "READY_FOR_PICKUP" => 4,
        "DELIVERED" => 5,
        // UNPACKED y cualquier otro quedan antes de preparar: se pueden preparar.
        _ => 0,
    };

    /// <summary>
    /// Any status that is not listed, including UNPACKED, reads as "Sin preparar", which matches
    /// how Orden ranks it.
    /// </summary>
    public static string EstadoTexto(string estado) => estado switch
    {
        "IN_PREPARATION" => "En preparación",
        "PACKED" => "Empaquetado",
        "DISPATCHED" => "Despachado",
        "READY_FOR_PICKUP" => "Listo para retirar",
        "DELIVERED" => "Entregado",
        _ => "Sin preparar",
    };

    /// <summary>
    /// Blank input becomes null, so the API receives no code or url instead of whitespace.
    /// </summary>
    private static string? Limpio(string? texto)
        => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

    // Un texto vacío cuenta como ausente.
    private static string? Texto(JsonNode? nodo) => TiendanubeApp.Texto(nodo) is { Length: > 0 } texto ? texto : null;

    // Une las partes con algo, sin repetir (sin mirar mayúsculas), en el orden en
    // que llegaron.
    private static string? Unir(string separador, params string?[] partes)
    {
        // Blank parts are dropped, and the first spelling of a repeated part is kept. For example,
        // ("CABA", "Palermo", "caba") joins as "CABA, Palermo". If every part is blank, the result
        // is null, not an empty string.
        var unicas = partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        return unicas.Count > 0 ? string.Join(separador, unicas) : null;
    }
}
