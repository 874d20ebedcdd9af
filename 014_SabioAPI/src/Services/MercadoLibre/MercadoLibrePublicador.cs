/*
 * Pushes article changes from the ERP database to linked Mercado Libre items. MandarAsync reads
 * the connection, the rules and the account map, then resolves links and picks article codes,
 * either all linked codes or the pending ones. MercadoLibreCalculo turns those codes into
 * publishable stock and price, Armar builds one body per item, CambiarAsync sends each body, and
 * the map and activity log are updated. Precio decides whether a price goes out or is held back as
 * a warning, and it deduplicates warnings through the static Avisados set, which every instance
 * shares. MandarStockAsync and MandarStockFijoAsync are manual bulk paths that send only stock and
 * report failures per item.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre;

/// Publica del ERP a Mercado Libre lo que ha cambiado en los artículos: stock siempre; precio solo
/// donde la regla lo manda.
public sealed partial class MercadoLibrePublicador
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly MercadoLibreConexiones _conexiones;
    private readonly MercadoLibreMapa _mapa;
    private readonly MercadoLibreCalculo _calculo;
    private readonly MercadoLibreActividad _actividad;

    /// <summary>
    /// Pending entries that start with this prefix are references to modified vouchers rather than
    /// article codes, and ResolverAsync expands them into the articles on their lines.
    /// </summary>
    public const string PrefijoReferencia = "~";

    public MercadoLibrePublicador(ISabioDbContextFactory dbFactory, MercadoLibreConexiones conexiones,
        MercadoLibreMapa mapa, MercadoLibreCalculo calculo, MercadoLibreActividad actividad)
    {
        _dbFactory = dbFactory;
        _conexiones = conexiones;
        _mapa = mapa;
        _calculo = calculo;
        _actividad = actividad;
    }

    //!todo = actualizar todo lo que está vinculado; si no, solo lo que los cambios puntuales
    /// dejaron marcado. El retorno dice si la corrida terminó: si no, se reintenta.
    public async Task<bool> MandarAsync(string alias, bool todo,
        IReadOnlyCollection<string> pendientes, CancellationToken ct = default)
    {
        // Returning true means the run is over and nothing is retried; a missing or cut
        // connection or an unread account map end here as done.
        var conexion = await _conexiones.LeerAsync(alias, ct);
        if (conexion is null || conexion.Cortada) return true;

        var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
        // Under the SoloStock rule Armar never adds a price, and Precio is never reached.
        bool soloStock = reglas.Manda == MercadoLibreManda.SoloStock;

        var cuenta = _mapa.Leer(alias, conexion.VendedorId);
        if (cuenta.LeidaEl is null) return true;

        try
        {
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            var vinculos = await MercadoLibreVinculos.ResolverAsync(db, cuenta, ct);
            var codigos = todo
                ? [.. vinculos.PorCodart.Keys]
                : (await ResolverAsync(db, pendientes, ct))
                    .Where(vinculos.PorCodart.ContainsKey).ToList();
            if (codigos.Count == 0) return true;

            var publicables = await _calculo.CalcularAsync(db, reglas, codigos, ct);
            // Armar leaves out items whose stock and price would not change, so an empty list
            // means nothing to send.
            var envios = Armar(alias, reglas, cuenta, vinculos, publicables, soloStock: soloStock);
            if (envios.Count == 0) return true;

            var (api, _) = await _conexiones.ApiAsync(alias, ct);
            var bien = new List<Envio>();
            // Items go out one at a time. A definitive rejection is logged and the loop moves on.
            // Any other API error, HTTP failure or cancellation leaves the loop through the outer
            // catch, and the whole run is retried.
            foreach (var envio in envios)
            {
                try
                {
                    await api.CambiarAsync($"items/{Uri.EscapeDataString(envio.Item.Id)}",
                        envio.Cuerpo, ct);
                    // Stock and price are recorded only after Mercado Libre accepted the body.
                    _mapa.AnotarEnvio(alias, conexion.VendedorId, envio.Item.Id,
                        envio.Precio, envio.Stock);
                    // Only the variations that were in the body get their new stock. The item
                    // total is then the sum over all variations: stocks 3 and 5 with the first set
                    // to 1 give an item stock of 6.
                    if (envio.StockVariantes.Count > 0)
                    {
                        var item = _mapa.Item(alias, conexion.VendedorId, envio.Item.Id);
                        if (item is not null)
                        {
                            foreach (var variante in item.Variantes)
                                if (envio.StockVariantes.TryGetValue(variante.Id, out int stock))
                                    variante.Stock = stock;
                            item.Stock = item.Variantes.Sum(v => v.Stock);
                            _mapa.Guardar(alias, conexion.VendedorId, item);
                        }
                    }
                    bien.Add(envio);
                }
                catch (MercadoLibreApiException ex) when (ex.Definitivo && !ex.SinPermiso)
                {
                    _actividad.Registrar(alias, new MercadoLibreActividadDTO
                    {
                        Sentido = MercadoLibreSentido.HaciaMercadoLibre,
                        Resultado = MercadoLibreResultado.Error,
                        Que = $"«{MercadoLibreDescriptor.Recortar(envio.Item.Titulo, 60)}»",
                        Detalle = $"Mercado Libre no aceptó {envio.Resumen}: {ex.Mensaje}",
                        QueHacer = QueHacer(ex),
                        Evento = "items",
                        Recurso = $"/items/{envio.Item.Id}"
                    });
                }
            }

            // One success is named by its title; several are summarized by count. Detail lists at
            // most four changes with item ids: six successes show four and then " y 2 más."
            // Recurso joins at most ten ids.
            if (bien.Count > 0)
                _actividad.Registrar(alias, new MercadoLibreActividadDTO
                {
                    Sentido = MercadoLibreSentido.HaciaMercadoLibre,
                    Resultado = MercadoLibreResultado.Ok,
                    Que = bien.Count == 1
                        ? $"«{MercadoLibreDescriptor.Recortar(bien[0].Item.Titulo, 60)}»"
                        : $"{bien.Count} publicaciones al día",
                    Detalle = string.Join("; ", bien.Take(4)
                            .Select(e => (bien.Count == 1 ? "" : $"{e.Item.Id}: ") + e.Resumen)) +
                        (bien.Count > 4 ? $" y {bien.Count - 4} más." : "."),
                    Evento = "items",
                    Recurso = string.Join(",", bien.Select(e => e.Item.Id).Take(10))
                });
            return true;
        }
        catch (MercadoLibreSinConexionException) { return true; }
        //!lo que falló del lado de Mercado Libre se reintenta desde los pendientes
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or MercadoLibreApiException)
        {
            // Returning false makes the caller run again, so the pending entries are not lost.
            return false;
        }
    }

    /// <summary>
    /// Lowercases the code and the message together and checks the substrings in a fixed order, so
    /// the first match wins. A text that has both "automat" and "promotion" gets the automation
    /// advice. Anything unmatched gets the generic retry hint.
    /// </summary>
    private static string QueHacer(MercadoLibreApiException ex)
    {
        string texto = (ex.Codigo + " " + ex.Mensaje).ToLowerInvariant();
        if (texto.Contains("automat"))
            return "La publicación tiene la automatización de precios de Mercado Libre: el precio " +
                   "lo maneja Mercado Libre. Apagala allá o marcá la publicación para que el ERP no le " +
                   "mande el precio.";
        if (texto.Contains("promotion") || texto.Contains("deal") || texto.Contains("promoci"))
            return "La publicación está en una promoción: el precio no se puede cambiar hasta que " +
                   "termine.";
        if (texto.Contains("under_review") || texto.Contains("forbidden") || texto.Contains("moderat"))
            return "Mercado Libre la tiene en revisión: corregí lo que pide en la publicación.";
        return "Se vuelve a mandar con el próximo cambio del artículo. Si se repite, revisá la " +
               "publicación en Mercado Libre.";
    }

    /// <summary>
    /// Gathers the links of every publishable code and groups them by item id, ignoring case, so an
    /// item linked through several codes is handled once. soloItems limits the work to chosen
    /// items, and forzarStock resends stock even when it is unchanged.
    /// </summary>
    private List<Envio> Armar(string alias, MercadoLibreReglasDTO reglas,
        MercadoLibreMapaCuenta cuenta, MercadoLibreVinculosCuenta vinculos,
        Dictionary<string, MercadoLibrePublicable> publicables,
        ISet<string>? soloItems = null, bool soloStock = false, bool forzarStock = false)
    {
        var ar = CultureInfo.GetCultureInfo("es-AR");
        var envios = new List<Envio>();
        var porItem = publicables.Keys
            .SelectMany(c => vinculos.PorCodart.GetValueOrDefault(c) ?? [])
            .GroupBy(d => d.ItemId, StringComparer.OrdinalIgnoreCase);
        foreach (var grupo in porItem)
        {
            if (soloItems != null && !soloItems.Contains(grupo.Key)) continue;
            // Items missing from the account map, closed, inactive, or with a forbidden sub-state
            // are skipped.
            if (!cuenta.Items.TryGetValue(grupo.Key, out var item)) continue;
            if (item.Estado is "closed" or "inactive" || item.SubEstados.Contains("forbidden"))
                continue;

            // Items with fulfillment logistics never get a stock value, but they can still get a
            // price.
            bool mandaStock = item.Logistica != "fulfillment";
            var cuerpo = new Dictionary<string, object?>();
            var cambios = new List<string>();
            int? stock = null;
            decimal? precio = null;
            var stockVariantes = new Dictionary<long, int>();

            if (item.Variantes.Count == 0)
            {
                // An item with no variations needs a linked code whose publicable exists and is
                // not marked SinSincronizar; otherwise the item is skipped.
                string? codigo = vinculos.PorItem.GetValueOrDefault(item.Id).Codart;
                if (codigo == null || !publicables.TryGetValue(codigo, out var pub)
                    || pub.SinSincronizar) continue;
                if (mandaStock && (forzarStock || pub.Stock != item.Stock))
                {
                    cuerpo["available_quantity"] = pub.Stock;
                    stock = pub.Stock;
                    // When forzarStock resends an unchanged stock, the summary marks it "(otra
                    // vez)". Otherwise it shows old → new.
                    cambios.Add(pub.Stock == item.Stock ? $"stock {pub.Stock} (otra vez)"
                        : $"stock {item.Stock} → {pub.Stock}");
                }
                if (!soloStock)
                {
                    var nuevo = Precio(alias, reglas, item, pub.Precio);
                    if (nuevo is { } p)
                    {
                        cuerpo["price"] = p;
                        precio = p;
                        cambios.Add($"precio {Pesos(item.Precio, ar)} → {Pesos(p, ar)}");
                    }
                }
            }
            else
            {
                // Each variation maps to its linked publicable, or to null when it has no link,
                // its code is not among the publicables, or it is marked SinSincronizar.
                var pubs = item.Variantes.ToDictionary(v => v.Id, v =>
                {
                    if (!vinculos.PorVariante.TryGetValue(
                            MercadoLibreVinculosCuenta.Clave(item.Id, v.Id), out string? c) ||
                        !publicables.TryGetValue(c, out var pub) || pub.SinSincronizar) return null;
                    return pub;
                });
                // One price serves all variations: the highest positive publicable price. If none
                // is positive, DefaultIfEmpty gives 0 and no price is sent. Prices 1200, 1500 and
                // a null give 1500.
                decimal precioBase = pubs.Values.Where(v => v?.Precio is > 0)
                    .Select(v => v!.Precio!.Value)
                    .DefaultIfEmpty().Max();
                decimal? nuevoPrecio = soloStock || precioBase <= 0
                    ? null : Precio(alias, reglas, item, precioBase);
                bool huboStock = false;
                var listaVariaciones = new List<Dictionary<string, object?>>();
                // Every variation is listed with its id, even one without changes, so the body
                // always names all variations of the item.
                foreach (var v in item.Variantes)
                {
                    var bloque = new Dictionary<string, object?> { ["id"] = v.Id };
                    if (mandaStock)
                    {
                        var pub = pubs[v.Id];
                        if (pub is not null)
                        {
                            if (forzarStock || pub.Stock != v.Stock)
                            {
                                bloque["available_quantity"] = pub.Stock;
                                stockVariantes[v.Id] = pub.Stock;
                                huboStock = true;
                        cambios.Add((string.IsNullOrEmpty(v.Combinacion) ? v.Id.ToString(ar) : v.Combinacion)
                            + ": stock " + (pub.Stock == v.Stock ? $"{pub.Stock} (otra vez)"
                                : $"{v.Stock} → {pub.Stock}"));
                        }
                        }
                    }
                    if (nuevoPrecio is { } p) bloque["price"] = p;
                    listaVariaciones.Add(bloque);
                }
                // An item with variations is skipped when no variation stock changed and no price
                // is going out.
                if (!huboStock && nuevoPrecio == null) continue;
                cuerpo["variations"] = listaVariaciones;
                if (nuevoPrecio is { } pnv)
                {
                    precio = pnv;
                    cambios.Add($"precio {Pesos(item.Precio, ar)} → {Pesos(pnv, ar)}");
                }
            }

            // A simple item can reach this point with an empty body when stock is equal or not
            // sent and Precio returned null. Such an item is dropped.
            if (cuerpo.Count > 0)
                envios.Add(new Envio(item, cuerpo, stock, precio, string.Join(", ", cambios),
                    stockVariantes));
        }

        return envios;
    }

    /// <summary>
    /// Process-wide keys for warnings already logged, compared ignoring case. A key includes alias,
    /// item and computed price, so the same price warns once and a different price warns again.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Avisados =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a price to send only under the SoloStockYPrecio rule, for a positive price that
    /// differs from the mapped one and passes the promotion and change-cap checks. Otherwise it
    /// returns null, which leaves the price out of the body.
    /// </summary>
    private decimal? Precio(string alias, MercadoLibreReglasDTO reglas, MercadoLibreItemMapa item,
        decimal? nuevo)
    {
        if (reglas.Manda == MercadoLibreManda.SoloStockYPrecio && nuevo is > 0
            && item.Precio != nuevo)
        {
            // An item counts as in promotion when it has any campaigns or an original price.
            bool enPromocion = item.Campanias.Count > 0 || item.PrecioOriginal.HasValue;
            if (enPromocion && item.Precio is > 0)
            {
                //!subirle el precio a una publicación en promoción la saca de la promoción.
                if (nuevo > item.Precio)
                {
                    // A raise on a promoted item is held back. The warning is logged once, with a
                    // "confirmar" option whose Detail carries the price in invariant culture, so
                    // it parses regardless of the es-AR text. A lower price continues to the cap
                    // check.
                    if (Avisados.TryAdd($"{alias}|{item.Id}|{nuevo}|promo", true))
                        _actividad.Registrar(alias, new MercadoLibreActividadDTO
                        {
                            Sentido = MercadoLibreSentido.HaciaMercadoLibre,
                            Resultado = MercadoLibreResultado.Avisa,
                            Que = $"Precio para confirmar: «{MercadoLibreDescriptor
                                .Recortar(item.Titulo, 50)}»",
                            Detalle = $"El ERP calcula {Pesos(nuevo, CultureInfo.GetCultureInfo("es-AR"))} y la publicación " +
                                      $"tiene {Pesos(item.Precio, CultureInfo.GetCultureInfo("es-AR"))} con una promoción: si sube, sale de la promoción " +
                                      $"(y de una campaña co-fondeada no puede volver).",
                            QueHacer = "Si querés subirlo igual, confirmá el precio en la ficha " +
                                       "(Precio y rentabilidad); si no, esperá a que termine la promoción.",
                            Evento = "items", Recurso = $"/items/{item.Id}",
                            Opciones = [new MercadoLibreOpcionDTO
                            {
                                Clave = "confirmar",
                                Texto = $"Mandar {Pesos(nuevo, CultureInfo.GetCultureInfo("es-AR"))}",
                                Detalle = nuevo.Value.ToString(CultureInfo.InvariantCulture)
                            }]
                        });
                    return null;
                }
            }
            // TopeCambio is a percentage cap on the change relative to the mapped price, and 0
            // disables it. With 1000 going to 1200 and a cap of 15, the change is 20 %, so a
            // warning is logged and null is returned.
            if (reglas.TopeCambio > 0 && item.Precio is > 0 &&
                Math.Abs((nuevo!.Value - item.Precio.Value) / item.Precio.Value * 100)
                    > reglas.TopeCambio)
            {
                //!se avisa una vez por precio calculado: si el ERP calcula otro, se vuelve a avisar.
                if (Avisados.TryAdd($"{alias}|{item.Id}|{nuevo}", true))
                    _actividad.Registrar(alias, new MercadoLibreActividadDTO
                    {
                        Sentido = MercadoLibreSentido.HaciaMercadoLibre,
                        Resultado = MercadoLibreResultado.Avisa,
                        Que = $"Precio para confirmar: «{MercadoLibreDescriptor
                            .Recortar(item.Titulo, 50)}»",
                        Detalle = $"El ERP calcula {Pesos(nuevo, CultureInfo.GetCultureInfo("es-AR"))} y la publicación " +
                                  $"tiene {Pesos(item.Precio, CultureInfo.GetCultureInfo("es-AR"))}: cambia más del {reglas.TopeCambio:0.#} % que permite la regla.",
                        QueHacer = "Abrí la publicación en Publicaciones y confirmá el precio (o " +
                                   "ajustá la regla en Ajustes).",
                        Evento = "items", Recurso = $"/items/{item.Id}",
                        Opciones = [new MercadoLibreOpcionDTO
                        {
                            Clave = "confirmar",
                            Texto = $"Mandar {Pesos(nuevo, CultureInfo.GetCultureInfo("es-AR"))}",
                            Detalle = nuevo.Value.ToString(CultureInfo.InvariantCulture)
                        }]
                    });
                return null;
            }
            return nuevo;
        }
        return null;
    }

    /// <summary>
    /// Whole amounts show no decimals. In es-AR, 1500 gives "$ 1.500" and 1234.5 gives "$
    /// 1.234,50". A null amount gives "—".
    /// </summary>
    private static string? Pesos(decimal? importe, CultureInfo ar) =>
        importe is { } p ? "$ " + p.ToString(p % 1 == 0 ? "#,0" : "#,0.00", ar) : "—";

    /// <summary>
    /// Resends stock for the chosen items. Their linked codes are calculated, and Armar runs
    /// restricted to those items with stock only and forced, so unchanged stock is sent too.
    /// Definitive rejections are collected per item. Other exceptions propagate, and the items
    /// already sent stay sent.
    /// </summary>
    public async Task<(int Hechos, List<MercadoLibreOpcionDTO> Fallas)> MandarStockAsync(string alias,
        IReadOnlyCollection<string> itemIds, Action<int>? avance,
        CancellationToken ct = default)
    {
        var fallas = new List<MercadoLibreOpcionDTO>();
        var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
        var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
        var cuenta = _mapa.Leer(alias, conexion.VendedorId);
        await using var db = _dbFactory.CreateDbContext(alias);
        var vinculos = await MercadoLibreVinculos.ResolverAsync(db, cuenta, ct);
        var elegidos = itemIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var codigos = vinculos.PorCodart
            .Where(x => x.Value.Any(d => elegidos.Contains(d.ItemId))).Select(x => x.Key).ToList();
        var publicables = await _calculo.CalcularAsync(db, reglas, codigos, ct);
        var envios = Armar(alias, reglas, cuenta, vinculos, publicables, elegidos,
            soloStock: true, forzarStock: true);
        int hechos = 0;
        foreach (var envio in envios)
        {
            try
            {
                await api.CambiarAsync($"items/{Uri.EscapeDataString(envio.Item.Id)}", envio.Cuerpo, ct);
                // A null price is passed because this path never sends a price.
                _mapa.AnotarEnvio(alias, conexion.VendedorId, envio.Item.Id, null, envio.Stock);
                if (envio.StockVariantes.Count > 0)
                {
                    var item = _mapa.Item(alias, conexion.VendedorId, envio.Item.Id);
                    if (item is not null)
                    {
                        foreach (var variante in item.Variantes)
                            if (envio.StockVariantes.TryGetValue(variante.Id, out int stock))
                                variante.Stock = stock;
                        item.Stock = item.Variantes.Sum(v => v.Stock);
                        _mapa.Guardar(alias, conexion.VendedorId, item);
                    }
                }
                hechos++;
            }
            catch (MercadoLibreApiException ex) when (ex.Definitivo)
            {
                fallas.Add(new MercadoLibreOpcionDTO
                {
                    Clave = envio.Item.Id,
                    Texto = ex.ParaElUsuario + " " + QueHacer(ex)
                });
            }
            // avance gets the count processed so far, successes plus failures, after each item.
            avance?.Invoke(hechos + fallas.Count);
        }
        return (hechos, fallas);
    }

    /// <summary>
    /// Sets one fixed quantity per item without reading the database. Items with variations get
    /// that quantity on every variation, and items not in the map get the flat body.
    /// </summary>
    public async Task<(int Hechos, List<MercadoLibreOpcionDTO> Fallas)> MandarStockFijoAsync(string alias,
        IReadOnlyCollection<MercadoLibreStockMasivoDTO> stocks, Action<int>? avance,
        CancellationToken ct = default)
    {
        var fallas = new List<MercadoLibreOpcionDTO>();
        var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
        int hechos = 0;
        foreach (var stock in stocks)
        {
            var item = _mapa.Item(alias, conexion.VendedorId, stock.Id);
            object cuerpo = item is { Variantes.Count: > 0 } ? new Dictionary<string, object?>
            {
                ["variations"] = item.Variantes
                    .Select(v => new Dictionary<string, object?>
                    {
                        ["id"] = v.Id,
                        ["available_quantity"] = stock.Cantidad
                    }).ToList()
            } : new Dictionary<string, object?> { ["available_quantity"] = stock.Cantidad };
            try
            {
                await api.CambiarAsync($"items/{Uri.EscapeDataString(stock.Id)}", cuerpo, ct);
                // The recorded total is the quantity times the number of variations, with a
                // minimum of one: quantity 4 on 3 variations records 12.
                _mapa.AnotarEnvio(alias, conexion.VendedorId, stock.Id, null,
                    stock.Cantidad * Math.Max(1, item?.Variantes.Count ?? 0));
                if (item is { Variantes.Count: > 0 })
                {
                    foreach (var variante in item.Variantes) variante.Stock = stock.Cantidad;
                    item.Stock = item.Variantes.Sum(v => v.Stock);
                    _mapa.Guardar(alias, conexion.VendedorId, item);
                }
                hechos++;
            }
            catch (MercadoLibreApiException ex) when (ex.Definitivo)
            {
                fallas.Add(new MercadoLibreOpcionDTO { Clave = stock.Id, Texto = ex.ParaElUsuario + " " + QueHacer(ex) });
            }
            avance?.Invoke(hechos + fallas.Count);
        }
        return (hechos, fallas);
    }

    /// <summary>
    /// One prepared update: the mapped item, the JSON body, stock and price for the map (null when
    /// not sent), a readable summary, and the new stock per variation id.
    /// </summary>
    private sealed record Envio(MercadoLibreItemMapa Item, Dictionary<string, object?> Cuerpo,
        int? Stock, decimal? Precio, string Resumen, Dictionary<long, int> StockVariantes);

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
            // Plain entries are kept trimmed. A reference must have exactly one letter and an
            // integer after the colon: "~A:10" adds 10 to contables, "~A:1:2" is skipped, and an
            // unknown letter such as "~X:5" is dropped because the switch yields null.
            if (!anotado.StartsWith(PrefijoReferencia, StringComparison.Ordinal))
            {
                codigos.Add(anotado.Trim());
                continue;
            }
            var partes = anotado.Substring(PrefijoReferencia.Length).Split(':');
            if (partes.Length != 2 || partes[0].Length != 1 || !int.TryParse(partes[1], out int numero)) continue;
            (partes[0][0] switch { 'A' => contables, 'N' => noContables, 'M' => movimientos, _ => null })?.Add(numero);
        }

        // Numbers are deduplicated and queried in batches of 400, which keeps each Contains list
        // bounded. Blank article codes are discarded, and the rest are trimmed before they join
        // the case-insensitive set.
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
