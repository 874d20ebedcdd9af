/*
 * Publishes ERP stock, price and offer values for linked store variants through the store's
 * products/stock-price endpoint. Each computed value is compared with a cached map of the store
 * and with a per-store reference of what was last sent. MandarAsync picks the SKUs to look at and
 * gets their values from the calculation service. It then decides per variant whether the price
 * and which locations go, patches in batches, and writes accepted results back to the map and the
 * reference in a finally block. RetomarAsync and ProgramarVencimiento queue later passes around
 * offer changes, and two static dictionaries shared by every instance throttle warnings and
 * deduplicate expiry timers.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tiendanube;
using Comunes;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Lo que el ERP manda a la tienda: el stock, el precio y la oferta. La tienda manda el contenido
/// (nombres, imágenes) y decide los pedidos. Cada vez que cambia el stock o el precio de un artículo
/// vinculado lo publica solo, agrupado de a hasta 50 por cambio. La primera vez (y cuando lo pedís)
/// revisa todos los vinculados y manda solo los que no coinciden.
/// </summary>
public sealed partial class TiendanubePublicador
{
    private ISabioDbContextFactory _dbFactory;

    private TiendanubeApp _app;

    private TiendanubeConexiones _conexiones;

    private TiendanubeMapa _mapa;

    private TiendanubeReferencia _referencias;

    private TiendanubeCalculo _calculo;

    private TiendanubeActividad _actividad;

    private TiendanubeSalida _salida;

    private TiendanubePedidosMapa _pedidos;

    private TiendanubeMayoristas _mayoristas;

    /// <summary>
    /// Upper bound of variants per PATCH request; the send list is split with Chunk, so 120 pending
    /// variants go out as 50, 50 and 20.
    /// </summary>
    private const int PorPedido = 50;

    /// <summary>
    /// Marks a lot entry as a voucher reference such as "~A:123" instead of an article code;
    /// ResolverAsync expands those into the articles of the voucher lines.
    /// </summary>
    public const string PrefijoReferencia = "~";

    public TiendanubePublicador(
        ISabioDbContextFactory dbFactory,
        TiendanubeApp app,
        TiendanubeConexiones conexiones,
        TiendanubeMapa mapa,
        TiendanubeReferencia referencias,
        TiendanubeCalculo calculo,
        TiendanubeActividad actividad,
        TiendanubeSalida salida,
        TiendanubePedidosMapa pedidos,
        TiendanubeMayoristas mayoristas)
    {
        _dbFactory = dbFactory;
        _app = app;
        _conexiones = conexiones;
        _mapa = mapa;
        _referencias = referencias;
        _calculo = calculo;
        _actividad = actividad;
        _salida = salida;
        _pedidos = pedidos;
        _mayoristas = mayoristas;
    }

    /// <summary>
    /// How long each product of a batch stays marked through MarcarPropio, counted from just before
    /// its PATCH is sent.
    /// </summary>
    private static readonly TimeSpan EcoDelEnvio = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Last time a missing-location warning was recorded, per alias, compared case-insensitively;
    /// static, so every instance shares the six-hour throttle.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> AvisosDeUbicacion = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Manda a la tienda el stock y el precio de las variantes del lote: las que cambiaron, o todas
    /// las vinculadas si pidieron revisar. No envia lo que ya coincide con la tienda; asi revisar dos
    /// veces seguidas no repite el envio. Agrupa de a 50 por cambio. Si la tienda no acepta una
    /// variante (por ejemplo una que borraron y recrearon del otro lado), la salta y sigue con el
    /// resto. Devuelve false cuando la tienda no respondió y el lote queda en la cola.
    /// </summary>
    public async Task<bool> MandarAsync(string alias, TiendanubeLote lote, CancellationToken ct = default)
    {
        TiendanubeConexion conexion = await _conexiones.LeerAsync(alias, ct);
        // A missing, suspended or inactive connection returns true, so the caller treats the lot
        // as done rather than retrying it.
        if (conexion == null || conexion.Suspendida) return true;
        TiendanubeReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
        if (!reglas.Activa) return true;
        // Holds the SKUs of the batch being sent so the definitive-rejection handler can name
        // them; stays empty if the failure happens before any batch.
        string que = string.Empty;
        // previas is the per-store reference of the last values the ERP sent; a null Revisada
        // means no full pass has ever completed.
        TiendanubeReferenciaTienda previas = _referencias.Leer(alias, conexion.TiendaId);
        Dictionary<string, TiendanubePublicable> vistos = new Dictionary<string, TiendanubePublicable>(StringComparer.OrdinalIgnoreCase);
        bool revisada = lote.Todo || lote.Stock || !previas.Revisada.HasValue;
        bool conRefDeOfertas = lote.Stock && !lote.Todo && previas.Revisada.HasValue;
        bool reglar = revisada || lote.AlDia;
        // Set only when a pass ends without errors; the finally block stamps Revisada from it, so
        // an interrupted pass is reviewed again next time.
        bool revisado = false;
        // Done before the try, so rule locations the store no longer has are pruned for this send
        // only.
        reglas = await ConUbicacionesDeLaTiendaAsync(alias, conexion, reglas, ct);
        try
        {
            try
            {
                TiendanubeMapaTienda mapa = _mapa.Leer(alias);
                // The cached map is reloaded when it was never read or belongs to another store
                // id, for example after the alias is connected to a different store.
                if (!mapa.LeidaEl.HasValue || mapa.TiendaId != conexion.TiendaId)
                    mapa = await _mapa.LeerTiendaAsync(alias, conexion, null, ct);
                // indice maps each normalised SKU to its product and variant in the store map.
                Dictionary<string, (TiendanubeProductoMapa, TiendanubeVarianteMapa)> indice = mapa.PorSku();
                // SKUs present in more than one variant are excluded below, because such a code
                // cannot be matched to a single variant.
                HashSet<string> repetidos = mapa.Repetidos();
                await using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
                {
                    // Codes coming from orders are normalised with TiendanubeMapa.Clave; codes it
                    // maps to null are dropped by OfType<string>.
                    HashSet<string> pendientes = lote.Pedidos.Select(TiendanubeMapa.Clave).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> desDePedido = lote.PedidosStock.Select(TiendanubeMapa.Clave).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> desDePrecio = lote.PedidosPrecio.Select(TiendanubeMapa.Clave).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // When reglar is set without conRefDeOfertas every mapped SKU is compared
                    // anyway, so resolving the lot's codes is skipped; in a stock review the
                    // resolved set still marks which articles really changed in the ERP.
                    HashSet<string> enviar = reglar && !conRefDeOfertas
                        ? new HashSet<string>()
                        : await ResolverAsync(db, lote.Codigos, ct);
                    HashSet<string> amirar = reglar ? indice.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase) : enviar.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    amirar.UnionWith(pendientes);
                    amirar.UnionWith(desDePedido);
                    amirar.UnionWith(desDePrecio);
                    // Final candidates: normalised, distinct, present in the map and not
                    // duplicated. Example: a lot with "abc" and "ABC" yields one code, and a code
                    // without a store variant is dropped.
                    List<string> codigos = [.. amirar.Select(TiendanubeMapa.Clave).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Where(c => indice.ContainsKey(c) && !repetidos.Contains(c))];
                    // An empty pass during a review still counts as a completed review; the early
                    // return runs the finally block that stamps Revisada.
                    revisado = reglar && codigos.Count == 0;
                    if (codigos.Count == 0) return true;
                    // Values are calculated with the quantities reserved by pending orders of this
                    // alias.
                    Dictionary<string, TiendanubePublicable> calculados = await _calculo.CalcularAsync(db, reglas, codigos, ct, false, _pedidos.Reservados(alias));
                    // Every full pass schedules a full resend five seconds after each upcoming
                    // offer change returned by CambiosDeOfertasAsync.
                    if (reglar)
                        foreach (DateTime cambio in await TiendanubeCalculo.CambiosDeOfertasAsync(db, reglas, DateTime.Now, ct))
                            _salida.ProgramarTodo(alias, cambio.AddSeconds(5));
                    // First pass with an empty reference: Novedades returns nothing without a
                    // previous article, so unless orders or AlDia force a literal comparison
                    // nothing is sent and every variant is only recorded as the starting point.
                    bool punto = revisada && previas.Articulos.Count == 0;
                    // Despite the name, this list collects the variants that need sending; those
                    // with nothing to send go straight to vistos.
                    List<Envio> fallidas = [];
                    foreach (KeyValuePair<string, TiendanubePublicable> item in calculados)
                    {
                        (string codigo, TiendanubePublicable valor) = item;
                        string? clave = TiendanubeMapa.Clave(codigo);
                        if (clave == null || !indice.TryGetValue(clave, out (TiendanubeProductoMapa producto, TiendanubeVarianteMapa variante) par)) continue;
                        ProgramarVencimiento(alias, clave, valor.OfertaVence);
                        // uno (AlDia or a pending order) compares both stock and price literally
                        // against the store. An order that touched only stock or only price
                        // (derrone) compares just that side literally; the other side is checked
                        // with Novedades only when the article is also in enviar.
                        bool uno = lote.AlDia || pendientes.Contains(clave);
                        bool conStock = uno || desDePedido.Contains(clave);
                        bool conPrecio = uno || desDePrecio.Contains(clave);
                        bool literal = conStock || conPrecio;
                        TiendanubeReferenciaArticulo? antes = previas.Articulos.GetValueOrDefault(clave);
                        bool derrone = literal && !uno;
                        (bool Precio, List<string> Ubicaciones) literales = literal
                            ? Diferencias(par.variante, valor, reglas)
                            : (false, []);
                        (bool Precio, List<string> Ubicaciones) novedades = uno || (derrone && !enviar.Contains(clave))
                            ? (false, [])
                            : Novedades(antes, par.variante, valor, reglas);
                        // Example: stock-only order, store stock 4, ERP 6, article not in enviar:
                        // ubicar gets the location from literales, preciar stays false and the
                        // price is not touched.
                        bool preciar = conPrecio ? literales.Precio : novedades.Precio;
                        List<string> ubicar = conStock ? literales.Ubicaciones : novedades.Ubicaciones;
                        // activo is what gets sent and, once accepted or when nothing needs
                        // sending, what becomes the new reference.
                        TiendanubePublicable activo = valor;
                        // The side not triggered by the order keeps the reference's old values, so
                        // the stored reference does not record that side as sent.
                        if (derrone && antes != null && !enviar.Contains(clave))
                        {
                            if (!conPrecio) activo = activo with { Precio = antes.Precio, Promocional = antes.Promocional };
                            if (!conStock) activo = activo with { PorUbicacion = new Dictionary<string, int?>(antes.PorUbicacion) };
                        }
                        // In a stock review, an article not changed in the ERP keeps its
                        // referenced price: the price is not sent, and the reference keeps the old
                        // price even if the calculation moved it.
                        if (conRefDeOfertas && !literal && antes != null && !enviar.Contains(clave))
                        {
                            preciar = false;
                            activo = valor with { Precio = antes.Precio, Promocional = antes.Promocional };
                        }
                        // Only variants with a price or at least one location to send go to the
                        // PATCH; the rest already match and are recorded in vistos.
                        if (preciar || ubicar.Count > 0)
                            fallidas.Add(new Envio(par.producto, par.variante, clave, activo, preciar, ubicar));
                        else
                            vistos[clave] = activo;
                    }
                    TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);
                    // Wholesale prices are updated for the same candidate codes, once per pass,
                    // before any batch is sent.
                    if (reglas.Mayoristas.Count > 0)
                        await _mayoristas.ActualizarPreciosAsync(alias, api, reglas, codigos, ct);
                    if (punto)
                        _actividad.Registrar(alias, new TiendanubeActividadDTO { Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Ok,
                            Que = "Punto de partida",
                            Detalle = $"El ERP tomó nota del precio y el stock de {vistos.Count + fallidas.Count} variantes vinculadas. En la tienda no se cambió nada: desde ahora viaja lo que cambie en el ERP.",
                            Evento = "products/stock-price" });
                    // Each batch is one PATCH; if a later batch throws, the batches already
                    // accepted are in vistos and the finally block persists them.
                    foreach (Envio[] tanda in fallidas.Chunk(PorPedido))
                    {
                        DateTime listo = DateTime.UtcNow;
                        que = string.Join(", ", tanda.Select(c => c.Sku).Take(10)) + (tanda.Length > 10 ? "…" : string.Empty);
                        // Every product of the batch is marked before the request goes out, so the
                        // mark already covers the time the PATCH is in flight.
                        foreach (long pid in tanda.Select(c => c.Producto.Id).Distinct())
                            _mapa.MarcarPropio(alias, $"producto:{pid}", EcoDelEnvio);
                        // Payload shape: one entry per product id holding the list of its variant
                        // payloads built by Variante.
                        var envios = tanda.GroupBy(c => c.Producto.Id).Select(g => new { id = g.Key, variants = g.Select(Variante).ToList() }).ToList();
                        // Variants whose price is sent without an offer while the store still
                        // shows one; after the PATCH each accepted one gets a separate call
                        // setting promotional_price to an empty string.
                        List<(long, long)> vaciar = tanda.Where(c => c.Precio && c.Valor.Promocional == null && c.Variante.Promocional.HasValue)
                            .Select(c => (c.Producto.Id, c.Variante.Id)).ToList();
                        JsonArray? respuesta = await api.ParchearAsync("products/stock-price", envios, ct) as JsonArray;
                        // Variants the store answered with success "false" count as failed; if the
                        // response is not an array, none do.
                        HashSet<long> fallaron = Fallidas(respuesta);
                        foreach ((long productoId, long varianteId) in vaciar.Where(x => !fallaron.Contains(x.Item2)))
                            await api.CambiarAsync($"products/{productoId}/variants/{varianteId}", new Dictionary<string, object?> { ["promotional_price"] = "" }, ct);
                        // Only accepted variants update the map and the reference; rejected ones
                        // keep their previous reference and are retried by their next change.
                        List<Envio> bien = [.. tanda.Where(c => !fallaron.Contains(c.Variante.Id))];
                        // The cached map is updated to what was sent, so later comparisons in
                        // Diferencias see the new store values without rereading the store.
                        await _mapa.CambiarAsync(alias, m =>
                        {
                            foreach (Envio c in bien)
                                if (m.Productos.TryGetValue(c.Producto.Id, out TiendanubeProductoMapa? producto))
                                {
                                    TiendanubeVarianteMapa? variante = producto.Variantes.FirstOrDefault(v => v.Id == c.Variante.Id);
                                    if (variante != null) Anotar(variante, c);
                                }
                        }, ct);
                        foreach (Envio c in bien)
                            vistos[c.Sku] = c.Valor;
                        // One activity entry per batch, naming a single SKU only when the batch
                        // has one accepted variant and no failure; Ms covers the request, the
                        // clearing calls and the map update.
                        _actividad.Registrar(alias, new TiendanubeActividadDTO
                        {
                            Sentido = TiendanubeSentido.Salida,
                            Resultado = fallaron.Count == 0 ? TiendanubeResultado.Ok : TiendanubeResultado.Error,
                            Que = bien.Count == 1 && fallaron.Count == 0 ? $"{Que(bien)} de {bien[0].Sku}" : $"{Que(tanda)} de {tanda.Length} variantes",
                            Detalle = Resumen(bien) + (fallaron.Count > 0 ? $" Tiendanube no aceptó {fallaron.Count}." : string.Empty),
                            QueHacer = fallaron.Count > 0 ? "Revisá esas publicaciones en la tienda (variantes borradas o recreadas): se vuelven a mandar con el próximo cambio." : null,
                            Evento = "products/stock-price",
                            Recurso = string.Join(",", tanda.Select(c => c.Sku).Take(10)),
                            Ms = (int)(DateTime.UtcNow - listo).TotalMilliseconds
                        });
                    }
                    // Reached only when every batch completed, so Revisada is stamped only for
                    // passes that covered everything.
                    revisado = reglar;
                    return true;
                }
            }
            catch (TiendanubeApiException ex) when (ex.Definitivo)
            {
                // A definitive rejection returns true: the lot leaves the queue and the rejected
                // articles wait for their next change.
                MyLogger.logger.Warning(ex, "Tiendanube: la tienda de {Alias} rechazó el envío de precio y stock", alias);
                _actividad.Registrar(alias, new TiendanubeActividadDTO
                {
                    Sentido = TiendanubeSentido.Salida,
                    Resultado = TiendanubeResultado.Error,
                    Que = "Stock y precio",
                    Detalle = $"Tiendanube rechazó el envío: {ex.Explicacion}",
                    QueHacer = "Revisá esos artículos; si no ves el problema, avisá a soporte.",
                    Evento = "products/stock-price",
                    Recurso = que
                });
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TiendanubeApiException)
            {
                // Transport errors, cancellations and non-definitive API errors return false,
                // leaving the lot queued; batches accepted before the error are still persisted by
                // finally.
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo mandar precio y stock a la tienda de {Alias}; queda en la cola", alias);
                return false;
            }
        }
        finally
        {
            // Runs on every exit after the try, including early returns and both catches, so
            // partial progress is kept.
            if (vistos.Count > 0 || revisado)
            {
                // Article entries are overwritten per SKU; entries not seen in this pass stay as
                // they were.
                await _referencias.CambiarAsync(alias, previas, prev =>
                {
                    foreach ((string clave, TiendanubePublicable valor) in vistos)
                        prev.Articulos[clave] = new TiendanubeReferenciaArticulo
                        {
                            Precio = valor.Precio,
                            Promocional = valor.Promocional,
                            PorUbicacion = new Dictionary<string, int?>(valor.PorUbicacion)
                        };
                    // Revisada is local time, matching RetomarAsync, which passes it to
                    // CambiosDeOfertasAsync as the start of the offer-change window.
                    if (revisado) prev.Revisada = DateTime.Now;
                });
            }
        }
    }

    /// <summary>
    /// Sustituye las ubicaciones de la regla que designan a la tienda de origen por las
    /// que la consulta al Mapa le conoce hoy, y suelta las que dejaron de existir. Solo se gastan en el
    /// envío, no se guardan: el operador ve siempre lo que escribió.
    /// </summary>
    private async Task<TiendanubeReglasDTO> ConUbicacionesDeLaTiendaAsync(
        string alias, TiendanubeConexion conexion, TiendanubeReglasDTO reglas, CancellationToken ct)
    {
        // Rules whose locations all lack an id (store total only) need no store lookup.
        if (reglas.Ubicaciones.All(u => u.Id == null)) return reglas;
        List<TiendanubeOpcionDTO> deLaTienda;
        try
        {
            // The store's locations are cached per alias under the key "ubicaciones" for ten
            // minutes.
            deLaTienda = await TiendanubeMemo.ObtenerAsync(alias, "ubicaciones", TimeSpan.FromMinutes(10),
                () => TiendanubeAjustesService.UbicacionesAsync(_app.Api(conexion.TiendaId, conexion.Token), ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TiendanubeApiException)
        {
            // On a failed lookup the rules go out unchanged rather than blocking the send.
            return reglas; // sin la consulta no hay con qué gastar: se manda todo tal cual
        }
        // A location is stale when its id matches no Clave among the store's locations; null-id
        // locations (store total) are never stale.
        List<TiendanubeUbicacionReglaDTO> sobran = reglas.Ubicaciones
            .Where(u => u.Id != null && deLaTienda.All(t => t.Clave != u.Id)).ToList();
        if (sobran.Count == 0) return reglas;
        // The warning is recorded at most about once every six hours per alias while the location
        // stays missing.
        if (!AvisosDeUbicacion.TryGetValue(alias, out DateTime aviso) || DateTime.Now - aviso > TimeSpan.FromHours(6))
        {
            AvisosDeUbicacion[alias] = DateTime.Now;
            _actividad.Registrar(alias, new TiendanubeActividadDTO { Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Atencion,
                Que = "Stock sin mandar",
                Detalle = string.Join(", ", sobran.Select(u => $"«{u.Nombre}»")) + " no existe en la tienda conectada: su stock no se manda.",
                QueHacer = "Entrá a Ajustes › Depósitos, elegí los depósitos de las ubicaciones de esta tienda y grabá.",
                Evento = "products/stock-price" });
        }
        // The rules are copied through a JSON round trip before pruning, so the caller's object
        // keeps the locations the operator entered.
        TiendanubeReglasDTO salida = JsonSerializer.Deserialize<TiendanubeReglasDTO>(JsonSerializer.Serialize(reglas))!;
        salida.Ubicaciones.RemoveAll(u => u.Id != null && deLaTienda.All(t => t.Clave != u.Id));
        return salida;
    }

    /// <summary>
    /// Queues passes missed while nothing ran: a store never reviewed gets a full pass; otherwise,
    /// with offers enabled, offer changes since the last review trigger a full pass now and future
    /// ones are scheduled.
    /// </summary>
    public async Task RetomarAsync(string alias, CancellationToken ct = default)
    {
        TiendanubeConexion conexion = await _conexiones.LeerAsync(alias, ct);
        if (conexion == null || conexion.Suspendida) return;
        TiendanubeReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
        if (!reglas.Activa) return;
        DateTime? referencia = _referencias.Leer(alias, conexion.TiendaId).Revisada;
        if (referencia == null)
        {
            _salida.EncolarTodo(alias);
            return;
        }
        if (!reglas.Ofertas) return;
        await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        DateTime ahora = DateTime.Now;
        // Example: last review yesterday, an offer ended this morning and another starts tomorrow:
        // the first causes EncolarTodo now, the second a full pass five seconds after tomorrow's
        // start.
        List<DateTime> cambios = await TiendanubeCalculo.CambiosDeOfertasAsync(db, reglas, referencia.Value, ct);
        if (cambios.Any(c => c <= ahora)) _salida.EncolarTodo(alias);
        foreach (DateTime c in cambios.Where(c => c > ahora)) _salida.ProgramarTodo(alias, c.AddSeconds(5));
    }

    /// <summary>
    /// Keys "alias|sku|expiry" of expiry timers already running; TryAdd fails on a duplicate, so
    /// recalculating the same offer repeatedly starts only one timer.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Programadas = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts a background timer that queues a SKU one second after its offer ends, so the price
    /// without the offer goes to the store.
    /// </summary>
    private void ProgramarVencimiento(string alias, string sku, DateTime? vence)
    {
        // No timer is started for a missing or past expiry, or for one more than 30 days ahead.
        if (vence == null || vence <= DateTime.Now || vence - DateTime.Now > TimeSpan.FromDays(30)) return;
        DateTime hora = vence.Value;
        // The expiry is formatted round-trip ("O"), so two different times never share a key.
        if (!Programadas.TryAdd($"{alias}|{sku}|{hora:O}", true)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(hora - DateTime.Now + TimeSpan.FromSeconds(1));
                // The key is freed once the timer fires, so the dictionary does not keep finished
                // timers.
                Programadas.TryRemove($"{alias}|{sku}|{hora:O}", out bool _);
                _salida.Encolar(alias, [sku]);
            }
            catch (Exception ex) { MyLogger.logger.Error(ex, "Tiendanube: no se pudo encolar el fin de la oferta de {Sku} de {Alias}", sku, alias); }
        });
    }

    /// <summary>
    /// Applies an accepted send to the cached map variant: price and offer when the price was sent,
    /// and each sent location's stock, where location "" is the variant's total stock.
    /// </summary>
    private static void Anotar(TiendanubeVarianteMapa mapa, Envio envio)
    {
        if (envio.Precio)
        {
            mapa.Precio = envio.Valor.Precio;
            mapa.Promocional = envio.Valor.Promocional;
        }

        foreach (string u in envio.Ubicaciones)
        {
            int? s = envio.Valor.PorUbicacion.GetValueOrDefault(u);
            if (string.IsNullOrEmpty(u)) mapa.Stock = s;
            else mapa.PorUbicacion[u] = s;
        }

        // After a stock send, the total is recomputed from per-location stock only when every
        // location is known. Example: {a: 3, b: 4} gives 7; {a: 3, b: null} leaves the total as it
        // was.
        if (envio.Ubicaciones.Count > 0 && mapa.PorUbicacion.Count > 0 && mapa.PorUbicacion.Values.All(s => s.HasValue))
            mapa.Stock = mapa.PorUbicacion.Values.Sum(s => s ?? 0);
    }

    /// <summary>
    /// Activity label: "Stock" if any entry sends locations, "Precio" if any sends price, both when
    /// both; with neither it also reads "Stock y precio".
    /// </summary>
    private static string Que(IReadOnlyCollection<Envio> envios)
    {
        bool stock = envios.Any(e => e.Ubicaciones.Count > 0);
        bool precio = envios.Any(e => e.Precio);
        return stock ? precio ? "Stock y precio" : "Stock" : precio ? "Precio" : "Stock y precio";
    }

    /// <summary>
    /// Lo que cambió desde lo último que mandó el ERP: sin referencia previa no hay novedades.
    /// El precio cuenta si difiere de la tienda y de lo mandado antes; cada ubicación, si su stock
    /// difiere de la tienda y de lo mandado antes.
    /// </summary>
    private static (bool Precio, List<string> Ubicaciones) Novedades(TiendanubeReferenciaArticulo? antes, TiendanubeVarianteMapa v, TiendanubePublicable valor, TiendanubeReglasDTO reglas)
    {
        if (antes == null) return (false, []);
        (bool precio, List<string> donde) = Diferencias(v, valor, reglas);
        // Example: store price 100, calculated 120, last sent 120: the store differs, but the ERP
        // already sent 120, so it is no novelty and is not resent.
        bool cambioPrecio = precio && (valor.Precio != antes.Precio || valor.Promocional != antes.Promocional);
        // A location counts only if the reference has an entry for it; a location absent from the
        // reference gives no novelty even if the store differs.
        List<string> ubicaciones = donde
            .Where(u => antes.PorUbicacion.TryGetValue(u, out int? previo) && previo != valor.PorUbicacion.GetValueOrDefault(u))
            .ToList();
        return (cambioPrecio, ubicaciones);
    }

    /// <summary>
    /// Builds one variant entry of the PATCH: always its id, price and promotional_price (possibly
    /// null) only when the price is sent, and inventory_levels only for the locations being sent.
    /// </summary>
    private static Dictionary<string, object?> Variante(Envio envio)
    {
        var salida = new Dictionary<string, object?> { ["id"] = envio.Variante.Id };
        if (envio.Precio)
        {
            salida["price"] = envio.Valor.Precio;
            salida["promotional_price"] = envio.Valor.Promocional;
        }
        if (envio.Ubicaciones.Count > 0)
            salida["inventory_levels"] = envio.Ubicaciones.Select(u =>
            {
                // Location "" sends a stock level without location_id; any other location sends it
                // with its id.
                return string.IsNullOrEmpty(u) ? new Dictionary<string, object?> { ["stock"] = envio.Valor.PorUbicacion.GetValueOrDefault(u) } : new Dictionary<string, object?> { ["location_id"] = u, ["stock"] = envio.Valor.PorUbicacion.GetValueOrDefault(u) };
            }).ToList();
        return salida;
    }

    /// <summary>
    /// Las ubicaciones de la regla que tienen depósitos, con el stock calculado para cada una
    /// ("" cuando la ubicación no tiene id).
    /// </summary>
    private static IEnumerable<(string Ubicacion, int? Stock)> StockPorUbicacion(TiendanubePublicable valor, TiendanubeReglasDTO reglas)
    {
        // Locations without deposits are skipped, so they never take part in comparisons or sends.
        return reglas.Ubicaciones.Where(u => u.Depositos.Count > 0)
            .Select(u => (Ubicacion: u.Id ?? string.Empty, Stock: valor.PorUbicacion.GetValueOrDefault(u.Id ?? string.Empty)));
    }

    /// <summary>El stock que tiene la tienda en esa ubicacion (el del "" es su stock total).</summary>
    private static int? StockEnTienda(TiendanubeVarianteMapa v, string ubicacion)
    {
        // A named location falls back to the total stock when the map holds no per-location stock
        // for the variant. Example: location "L1" against a variant with empty PorUbicacion and
        // Stock 9 compares with 9.
        if (!string.IsNullOrEmpty(ubicacion) && v.PorUbicacion.Count > 0) return v.PorUbicacion.GetValueOrDefault(ubicacion);
        return v.Stock;
    }

    /// <summary>
    /// Compara stock, precio y oferta de la tienda con lo que el cálculo manda, para que la actividad
    /// muestre en qué cambió cada artículo. Cuando el cálculo no trae stock para una ubicación, no se
    /// toma por diferente: no se sabe.
    /// </summary>
    private static (bool Precio, List<string> Ubicaciones) Diferencias(TiendanubeVarianteMapa v, TiendanubePublicable valor, TiendanubeReglasDTO reglas)
    {
        // Without a calculated price the price never counts as different; the offer is compared
        // too, so store 100 with offer 80 against calculated 100 without offer is a difference.
        bool precio = valor.Precio != null && (v.Precio != valor.Precio || v.Promocional != valor.Promocional);
        // Locations whose calculated stock is null are skipped, as are those whose store stock
        // already matches.
        List<string> donde = StockPorUbicacion(valor, reglas).Where(s => s.Stock != null && StockEnTienda(v, s.Ubicacion) != s.Stock).Select(s => s.Ubicacion).ToList();
        return (precio, donde);
    }

    /// <summary>
    /// Collects the ids of variants the store rejected in the PATCH response; a missing array,
    /// non-object entries and unparseable ids are ignored.
    /// </summary>
    private static HashSet<long> Fallidas(JsonArray? respuesta)
    {
        HashSet<long> salida = [];
        foreach (JsonObject prod in respuesta?.OfType<JsonObject>() ?? [])
            if ((prod["variants"] as JsonArray)?.OfType<JsonObject>() is { } variantes)
                foreach (JsonObject variante in variantes)
                    if (TiendanubeApp.Texto(variante["success"]) == "false" && long.TryParse(TiendanubeApp.Texto(variante["id"]), out long id)) salida.Add(id);
        return salida;
    }

    /// <summary>
    /// Summarises up to three variants for the activity detail; with five variants the text ends in
    /// "; y 2 más.".
    /// </summary>
    private static string Resumen(IReadOnlyCollection<Envio> cambios)
    {
        System.Globalization.CultureInfo ar = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        // Whole amounts print without decimals, others with two, using es-AR grouping: 1500 gives
        // "1.500", 1299.9 gives "1.299,90".
        string Dec(decimal n) => n.ToString(n % 1 == 0 ? "#,0" : "#,0.00", ar);
        List<string> trozos = cambios.Take(3).Select(c =>
        {
            List<string> partes = [];
            // Stock is shown as StockTotal only when locations were sent; price and offer parts
            // only when the price was sent.
            if (c.Ubicaciones.Count > 0 && c.Valor.StockTotal is int stock) partes.Add($"stock {stock}");
            if (c.Precio && c.Valor.Precio is decimal precio) partes.Add("$ " + Dec(precio));
            if (c.Precio && c.Valor.Promocional is decimal oferta) partes.Add("oferta $ " + Dec(oferta));
            return c.Sku + ": " + string.Join(" · ", partes);
        }).ToList();
        if (cambios.Count > 3) trozos.Add($"y {cambios.Count - 3} más");
        return string.Join("; ", trozos) + ".";
    }

    /// <summary>
    /// One variant to send: its store product and variant from the map, the normalised SKU, the
    /// values to send, whether the price goes, and the location ids whose stock goes ("" for the
    /// total).
    /// </summary>
    private sealed record Envio(TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante, string Sku, TiendanubePublicable Valor, bool Precio, List<string> Ubicaciones);

    /// <summary>
    /// Los códigos de artículo de lo anotado: los códigos tal cual y, por cada referencia
    /// «~tipo:número» a un comprobante modificado, los artículos de sus renglones (A: contable,
    /// N: no contable, M: movimiento de artículos).
    /// </summary>
    private static async Task<HashSet<string>> ResolverAsync(SabioDbContext.SabioDbContext db, IEnumerable<string> anotados, CancellationToken ct)
    {
        var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var contables = new List<int>();
        var noContables = new List<int>();
        var movimientos = new List<int>();
        foreach (var anotado in anotados)
        {
            // Entries without the prefix are taken as article codes, only trimmed.
            if (!anotado.StartsWith(PrefijoReferencia, StringComparison.Ordinal))
            {
                codigos.Add(anotado.Trim());
                continue;
            }
            // Example: "~A:1532" splits into ["A", "1532"] and adds 1532 to contables; "~AB:1",
            // "~A:x" and "~A:1:2" are skipped, and an unknown letter such as "~Z:5" is dropped
            // through the null target.
            var partes = anotado.Substring(PrefijoReferencia.Length).Split(':');
            if (partes.Length != 2 || partes[0].Length != 1 || !int.TryParse(partes[1], out int numero)) continue;
            (partes[0][0] switch { 'A' => contables, 'N' => noContables, 'M' => movimientos, _ => null })?.Add(numero);
        }

        // Numbers are deduplicated and queried in chunks of 400, so each Contains list sent to the
        // database holds at most 400 values; blank article codes are discarded and the rest
        // trimmed.
        foreach (var lote in contables.Distinct().Chunk(400))
            codigos.UnionWith((await db.Detmovcontables.AsNoTracking().Where(d => lote.Contains(d.Asient)).Select(d => d.Codart).ToListAsync(ct))
                .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()));
        foreach (var lote in noContables.Distinct().Chunk(400))
            codigos.UnionWith((await db.Detmovnoconart.AsNoTracking().Where(d => lote.Contains(d.Numero)).Select(d => d.Codart).ToListAsync(ct))
                .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()));
        foreach (var lote in movimientos.Distinct().Chunk(400))
            codigos.UnionWith((await db.Det_Mov_Articulos.AsNoTracking().Where(d => lote.Contains(d.Nroint)).Select(d => d.Articu).ToListAsync(ct))
                .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()));
        return codigos;
    }
}
