/*
 * Reads and writes the online store's discount coupons and wholesale price tables through its API,
 * and lists the store's offers with the end date the ERP gives for each. Every public method first
 * resolves the current store with TiendaAsync and returns Fallar's error DTO if that fails. Most
 * then turn network, timeout and API errors into a retry message, but only when the caller's token
 * was not cancelled. Coupon JSON becomes a DTO in Cupon and goes back through Cuerpo, with the end
 * day shifted by one in each direction. A wholesale table is paired with an ERP price list kept in
 * the connection rules; saving one rewrites those rules, starts a background sync and rereads the
 * table's detail. Successful changes are written to the activity log through Anotar.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Cupones, tablas mayoristas y ofertas contadas desde el ERP.
    /// </summary>
    public sealed partial class TiendanubePromocionesService : TiendanubeServicioBase, ITiendanubePromocionesService
    {
        /// <summary>
        /// Opens an ERP database context for a store alias; each caller disposes it with await
        /// using.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        /// <summary>
        /// Used only by Sincronizar, to open a fresh scope for the background pass of a wholesale
        /// table.
        /// </summary>
        private readonly IServiceScopeFactory _scopes;
        /// <summary>
        /// Gives the order voucher's configuration, from which CuentasConLaListaAsync reads the
        /// account field used to pick each account's price list.
        /// </summary>
        private readonly ISistemaConfigService _sistemaConfig;
        /// <summary>
        /// Builds the per-store API client from the store id and token.
        /// </summary>
        private readonly TiendanubeApp _app;
        /// <summary>
        /// Cached product map per alias: the source of SKUs, names, variant prices and the product
        /// picker options.
        /// </summary>
        private readonly TiendanubeMapa _mapa;
        /// <summary>
        /// Computes publishable prices and offer end dates from the ERP for a set of SKUs under a
        /// given set of rules.
        /// </summary>
        private readonly TiendanubeCalculo _calculo;
        /// <summary>
        /// Activity log written by Anotar after each successful change.
        /// </summary>
        private readonly TiendanubeActividad _actividad;

        /// <summary>Primera página entera de Tiendanube: por debajo de esto ya no hay más para leer.</summary>
        private const int CuponesPorPagina = 200;

        /// <summary>
        /// The HTTP context accessor and the connection store go to the base constructor; the rest
        /// are kept in the fields above.
        /// </summary>
        public TiendanubePromocionesService(
            Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory, IServiceScopeFactory scopes, ISistemaConfigService sistemaConfig,
            TiendanubeApp app, TiendanubeConexiones conexiones, TiendanubeMapa mapa,
            TiendanubeCalculo calculo, TiendanubeActividad actividad)
            : base(httpContextAccessor, conexiones)
        {
            _dbFactory = dbFactory;
            _scopes = scopes;
            _sistemaConfig = sistemaConfig;
            _app = app;
            _mapa = mapa;
            _calculo = calculo;
            _actividad = actividad;
        }

        /// <summary>Pedidos del mes que usaron un cupón (anulados afuera).</summary>
        private static async Task<int> PedidosConCuponAsync(TiendanubeApiTienda api, DateTime mes, CancellationToken ct)
        {
            // Reads the orders created from the first day of the given month onward, so the result
            // covers the month so far.
            List<JsonObject> pedidos = await api.TodosAsync(
                $"orders?created_at_min={TiendanubeApp.Momento(mes)}", 1000, ct);
            // An order counts only when its status is not cancelled and its coupon field is a
            // non-empty array; a missing or non-array coupon field does not count.
            return pedidos.Count(o =>
                o["status"]?.ToString() != "cancelled" && o["coupon"] is JsonArray c && c.Count > 0);
        }

        // --------------------------- Cupones ---------------------------

        public async Task<TiendanubeCuponesDTO> CuponesAsync(CancellationToken ct = default)
        {
            // The DTO is created before the store lookup so that Fallar returns the same shape on
            // every failure path.
            TiendanubeCuponesDTO dto = new();
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            // A failed store lookup returns before any API or database work.
            if (error is not null) return Fallar(dto, error);

            try
            {
                TiendanubeApiTienda api = _app.Api(conexion!.TiendaId, conexion.Token);
                // First day of the current month. It bounds the order query and also keys the
                // cache, so the count starts over each calendar month. The count task starts
                // before the coupon pages are read, runs alongside them, and is awaited only at
                // the end. Its result is reused for 10 minutes per store and month.
                DateTime mes = new(DateTime.Today.Year, DateTime.Today.Month, 1);
                // Cuántos pedidos del mes usaron un cupón.
                Task<int> conCupon = TiendanubeMemo.ObtenerAsync(alias, $"cupones-mes|{mes:yyyyMM}", TimeSpan.FromMinutes(10),
                    () => PedidosConCuponAsync(api, mes, ct));

                // The loop reads at most 5 pages of 200, so up to 1000 coupons are listed.
                // Example: with 450 coupons, the pages return 200, 200 and 50, and the loop stops
                // after the third.
                for (int pagina = 1; pagina <= 5; pagina++)
                {
                    // ListaAsync gives an empty list when the response is not an array, and that
                    // empty page also ends the loop.
                    List<JsonObject> lote = await ListaAsync(api,
                        $"coupons?per_page={CuponesPorPagina}&page={pagina}", ct);
                    // Soft-deleted coupons are skipped: a coupon is kept only when deleted_at is
                    // missing or JSON null.
                    dto.Cupones.AddRange(lote
                        .Where(n => n["deleted_at"] is null || n["deleted_at"]!.GetValueKind() == JsonValueKind.Null)
                        .Select(Cupon));

                    // A page shorter than 200 means the last page was reached; a full fifth page
                    // ends the loop through its bound instead.
                    if (lote.Count < CuponesPorPagina) break;
                }

                // Sorts by the rank from Orden (activo 0, programado 1, pausado 2, agotado 3,
                // anything else such as vencido 4), then by code.
                dto.Cupones = dto.Cupones.OrderBy(c => Orden(c.Estado)).ThenBy(c => c.Codigo).ToList();
                // Products from the cached map, sorted by name, become the options a coupon can be
                // limited to; each key is the product id written in invariant culture.
                dto.Productos = _mapa.Leer(alias).Productos.Values.OrderBy(p => p.Nombre).Select(p => new TiendanubeOpcionDTO
                {
                    Clave = p.Id.ToString(CultureInfo.InvariantCulture),
                    Texto = p.Nombre
                }).ToList();
                // Awaiting here sends any failure of the order count to the catch below, even
                // though the coupons were already read.
                dto.PedidosConCuponMes = await conCupon;
                return dto;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                // The filter lets a caller's cancellation propagate. Only network, timeout and API
                // errors on a live request become the friendly error.
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer los cupones de {Alias}", alias);
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudieron leer los cupones de la tienda. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Crea un cupón o cambia uno.
        /// </summary>
        public async Task<TiendanubeCuponGrabadoDTO> GuardarCuponAsync(TiendanubeCuponDTO cupon, CancellationToken ct = default)
        {
            TiendanubeCuponGrabadoDTO dto = new();
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            if (error is not null) return Fallar(dto, error);

            try
            {
                TiendanubeApiTienda api = _app.Api(conexion!.TiendaId, conexion.Token);
                // An Id above 0 updates the existing coupon; 0 or less creates one. Cuerpo sends
                // value with up to two decimals (15 gives "15", 12.5 gives "12.5") and no value
                // for shipping coupons. It sends min_price only above 0 (1500 gives "1500.00") and
                // sets end_date one day after the shown Hasta.
                JsonNode? nodo = cupon.Id > 0
                    ? await api.CambiarAsync($"coupons/{cupon.Id}", Cuerpo(cupon, false), ct)
                    : await api.CrearAsync("coupons", Cuerpo(cupon, cupon.Fijado), ct);
                // If the store answers with anything but an object, the result keeps only the sent
                // Id and Activo, so its code can be empty.
                dto.Cupon = nodo is JsonObject n ? Cupon(n) : new TiendanubeCuponDTO { Id = cupon.Id, Activo = cupon.Activo };

                // Trim drops the trailing space when the code is empty, leaving just «Cupón».
                Anotar(alias, ("Cupón " + dto.Cupon.Codigo).Trim(),
                    cupon.Id > 0 ? "Se actualizó" : "Se creó desde Telvalin");
                return dto;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo grabar el cupón {Id} de {Alias}", cupon.Id, alias);
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo grabar el cupón. Probá de nuevo en un rato."));
            }
        }

        public async Task<TiendanubeCuponGrabadoDTO> ActivarCuponAsync(long id, bool activo, CancellationToken ct = default)
        {
            TiendanubeCuponGrabadoDTO dto = new();
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            if (error is not null) return Fallar(dto, error);

            try
            {
                // The update body carries only the valid flag.
                JsonNode? nodo = await _app.Api(conexion!.TiendaId, conexion.Token)
                    .CambiarAsync($"coupons/{id}", new { valid = activo }, ct);
                // Same fallback as in GuardarCuponAsync when the response is not an object.
                dto.Cupon = nodo is JsonObject n ? Cupon(n) : new TiendanubeCuponDTO { Id = id, Activo = activo };
                Anotar(alias, ("Cupón " + dto.Cupon.Codigo).Trim(),
                    activo ? "Se reanudó: ya se puede usar." : "Se pausó: no se puede usar hasta reanudarlo.");
                return dto;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo pausar o reanudar el cupón {Id} de {Alias}", id, alias);
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo cambiar el cupón. Probá de nuevo en un rato."));
            }
        }

        public async Task<TiendanubeResultadoDTO> BorrarCuponAsync(long id, CancellationToken ct = default)
        {
            TiendanubeResultadoDTO dto = new();
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            if (error is not null) return Fallar(dto, error);

            try
            {
                TiendanubeApiTienda api = _app.Api(conexion!.TiendaId, conexion.Token);
                // Se lee para poder decir «Se borró el cupón FDEZ15» y no «el cupón 451...».
                JsonNode? previo = await api.LeerAsync($"coupons/{id}", ct);
                // Falls back to the numeric id as text when the read returned no code.
                string codigo = TiendanubeApp.Texto(previo?["code"]) ?? id.ToString(CultureInfo.InvariantCulture);
                // The delete comes after the read because the code can no longer be read once the
                // coupon is gone.
                await api.BorrarAsync($"coupons/{id}", ct);

                // One coupon affected.
                dto.Hechos = 1;
                dto.Mensaje = $"Listo: se borró el cupón {codigo}.";
                Anotar(alias, "Cupón " + codigo, "Se borró de la tienda.");
                return dto;
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo borrar el cupón {Id} de {Alias}", id, alias);
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo borrar el cupón. Probá de nuevo en un rato."));
            }
        }

        /// <summary>Unidad que manda el sello del cupón en Tiendanube.</summary>
        private static TiendanubeCuponDTO Cupon(JsonObject n)
        {
            // Missing fields fall back to defaults. A missing type reads as percentage, and a
            // missing valid or combines flag reads as true. First purchase and shipping are true
            // only when explicitly true. An unparsable id becomes 0, and a minimum price of 0 or
            // less becomes null. Ids keeps only positive numeric ids, so [{"id":7},{"id":"x"}]
            // gives [7]; an empty list applies the coupon to everything.
            TiendanubeCuponDTO cupon = new()
            {
                Id = long.TryParse(TiendanubeApp.Texto(n["id"]), out long id) ? id : 0,
                Codigo = TiendanubeApp.Texto(n["code"]) ?? string.Empty,
                Tipo = TiendanubeApp.Texto(n["type"]) ?? "percentage",
                Valor = TiendanubeMapa.Numero(n["value"]) ?? 0,
                Desde = Dia(n["start_date"]),
                // La tienda guarda el último día ya sumado: para mostrarlo se le resta uno.
                Hasta = Dia(n["end_date"])?.AddDays(-1),
                Usos = TiendanubeMapa.Entero(n["used"]) ?? 0,
                MaxUsos = TiendanubeMapa.Entero(n["max_uses"]),
                Activo = n["valid"] is null || n["valid"]!.GetValueKind() != JsonValueKind.False,
                CompraMinima = TiendanubeMapa.Numero(n["min_price"]) is > 0 and var m ? m : null,
                Combina = n["combines_with_other_discounts"] is null
                    || n["combines_with_other_discounts"]!.GetValueKind() != JsonValueKind.False,
                PrimeraCompra = n["first_consumer_purchase"] is not null
                    && n["first_consumer_purchase"]!.GetValueKind() == JsonValueKind.True,
                IncluyeEnvio = n["includes_shipping"] is not null
                    && n["includes_shipping"]!.GetValueKind() == JsonValueKind.True,
                Productos = Ids(n["products"]),
                Categorias = Ids(n["categories"])
            };
            // Today is read once so every state check compares against the same day.
            DateTime hoy = DateTime.Today;
            // The checks run in this order and the first match wins: a paused coupon is pausado
            // even when used up or expired. Example: active with MaxUsos 100 and Usos 100 gives
            // agotado. With no MaxUsos and a shown last day before today, the result is vencido.
            // With Desde after today, it is programado.
            cupon.Estado = !cupon.Activo ? "pausado"
                : cupon.MaxUsos is int tope && cupon.Usos >= tope ? "agotado"
                : cupon.Hasta is { } hasta && hasta.Date < hoy ? "vencido"
                : cupon.Desde is { } desde && desde.Date > hoy ? "programado"
                : "activo";
            // Estado is set after construction because it depends on the parsed Activo, MaxUsos,
            // Usos, Hasta and Desde.
            return cupon;
        }

        /// <summary>Cuerpo del cupón para la tienda: lo que <see cref="Cupon(JsonObject)"/> lee, al revés.</summary>
        private static Dictionary<string, object?> Cuerpo(TiendanubeCuponDTO cupon, bool fijado) => new()
        {
            // fijado: la API de cupones de Tiendanube no documenta ningún campo «fijo» (ni solo al crear): no se manda.
            ["code"] = cupon.Codigo?.Trim(),
            ["type"] = cupon.Tipo,
            // El envío gratis no lleva valor.
            ["value"] = cupon.Tipo == "shipping" ? null : cupon.Valor.ToString("0.##", CultureInfo.InvariantCulture),
            ["start_date"] = cupon.Desde?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            // La tienda guarda el último día ya sumado: se le suma uno al que se muestra.
            ["end_date"] = cupon.Hasta?.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["max_uses"] = cupon.MaxUsos,
            ["valid"] = cupon.Activo,
            ["min_price"] = cupon.CompraMinima is > 0 ? cupon.CompraMinima.Value.ToString("0.00", CultureInfo.InvariantCulture) : null,
            ["combines_with_other_discounts"] = cupon.Combina,
            ["first_consumer_purchase"] = cupon.PrimeraCompra,
            ["includes_shipping"] = cupon.IncluyeEnvio,
            ["products"] = cupon.Productos,
            ["categories"] = cupon.Categorias
        };

        /// <summary>Figura legible del cupón: lo que se le resta al precio.</summary>
        private static string Describir(TiendanubeCuponDTO c) => c.Tipo switch
        {
            "percentage" => c.Valor.ToString("0.##", CultureInfo.GetCultureInfo("es-AR")) + " % de descuento",
            "absolute"   => TiendanubeVistaErp.Pesos(c.Valor) + " de descuento",
            _            => "envío gratis"
        };

        /// <summary>Orden de la grilla: lo que se puede usar primero y lo vencido al final.</summary>
        private static int Orden(string estado) => estado switch
        {
            "activo"     => 0,
            "programado" => 1,
            "pausado"    => 2,
            "agotado"    => 3,
            _            => 4
        };

        /// <summary>Día de una fecha de Tiendanube (puede venir con hora u offset).</summary>
        private static DateTime? Dia(JsonNode? nodo) => TiendanubePedidosErp.Fecha(nodo)?.Date;

        /// <summary>
        /// Array de objetos (categories) o de id sueltos (products) del cupón a ids.
        /// Sin productos ni categorías la lista viene vacía y el cupón vale para todo.
        /// </summary>
        private static List<long> Ids(JsonNode? nodo) => nodo is not JsonArray a ? []
            : a.Select(x => x is JsonObject o ? TiendanubeApp.Texto(o["id"]) : TiendanubeApp.Texto(x))
               .Select(t => long.TryParse(t, out long id) ? id : 0)
               .Where(v => v > 0).ToList();

        /// <summary>Todas las tablas mayoristas de la tienda, página a página.</summary>
        private static async Task<List<JsonObject>> TablasAsync(TiendanubeApiTienda api, CancellationToken ct)
        {
            // Collects up to 5 pages of 10, so at most 50 tables.
            List<JsonObject> tablas = [];
            for (int pagina = 1; pagina <= 5; pagina++)
            {
                JsonNode? nodo = await api.LeerAsync($"products/price-tables?per_page=10&page={pagina}", ct);
                // The answer may be an object holding price_tables or a bare array; both are
                // accepted. Entries that are not objects are dropped, and any other shape gives an
                // empty page.
                List<JsonObject> lote = ((nodo as JsonObject)?["price_tables"] as JsonArray ?? nodo as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
                tablas.AddRange(lote);
                // Fewer than 10 entries means this was the last page.
                if (lote.Count < 10) break;
            }
            return tablas;
        }

        /// <summary>Una tabla y sus cuentas: cuántos clientes y cuántas variantes tiene.</summary>
        private static async Task<TiendanubeMayoristaDTO> TablaAsync(TiendanubeApiTienda api, JsonObject t,
            TiendanubeReglasDTO reglas, CancellationToken ct)
        {
            // A table without an id gives an empty string, which matches no rule and is still used
            // in the count paths below.
            string id = TiendanubeApp.Texto(t["id"]) ?? string.Empty;
            // The ERP list and its last update come from the saved rule for this table; a table
            // without a rule shows no list.
            TiendanubeMayoristaReglaDTO? regla = reglas.Mayoristas.FirstOrDefault(m => m.TablaId == id);
            // Active unless the store sends an explicit false; minimums of 0 or less become null.
            TiendanubeMayoristaDTO dto = new()
            {
                Id = id,
                Nombre = TiendanubeApp.Texto(t["name"]) ?? "Mayoristas",
                Activa = t["active"] is null || t["active"]!.GetValueKind() != JsonValueKind.False,
                MinimoPesos = TiendanubeMapa.Numero(t["cart_minimum_price"]) is > 0 and var m ? m : null,
                MinimoUnidades = TiendanubeMapa.Entero(t["cart_minimum_quantity"]) is > 0 and var u ? u : null,
                Lista = regla?.Lista,
                Actualizada = regla?.Actualizada
            };

            // «total» es del encabezado y no trae páginas.
            JsonNode? cuentas = await api.LeerAsync($"products/price-tables/{Uri.EscapeDataString(id)}/customers?per_page=1", ct);
            // Only the total is read, so one item per page keeps the response small; a missing
            // total counts as 0.
            dto.Clientes = TiendanubeMapa.Entero(cuentas?["total"]) ?? 0;

            // The same total-only read, for the variants priced in the table.
            JsonNode? variantes = await api.LeerAsync($"products/price-tables/{Uri.EscapeDataString(id)}/product-variants?per_page=1", ct);
            dto.Variantes = TiendanubeMapa.Entero(variantes?["total"]) ?? 0;
            return dto;
        }

        /// <summary>
        /// Los mayoristas que ya tiene la tienda: sus compradores y sus artículos, de
        /// la propia API de Tiendanube.
        /// </summary>
        public async Task<TiendanubeMayoristasDTO> MayoristasAsync(CancellationToken ct = default)
        {
            TiendanubeMayoristasDTO dto = new();
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            if (error is not null) return Fallar(dto, error);

            // The ERP price lists are read before the try, so they are offered even when the store
            // has no wholesale plan; a database failure here is not caught.
            await using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
            {
                // Number and description are projected in the query and formatted afterwards as
                // «number · description».
                dto.Listas = (await db.Listaprecios.AsNoTracking().OrderBy(l => l.Numero)
                        .Select(l => new { l.Numero, l.Descri })
                        .ToListAsync(ct))
                    .Select(l => new TiendanubeOpcionDTO
                    {
                        Clave = l.Numero.ToString(CultureInfo.InvariantCulture),
                        Texto = $"{l.Numero} · {l.Descri?.Trim()}"
                    }).ToList();
            }

            // The rules supply each table's ERP list for TablaAsync.
            TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);

            try
            {
                TiendanubeApiTienda api = _app.Api(conexion!.TiendaId, conexion.Token);
                List<JsonObject> tablas = await TablasAsync(api, ct);
                // Tables are processed one after another, and each costs two extra requests for
                // its counts.
                foreach (JsonObject t in tablas) dto.Tablas.Add(await TablaAsync(api, t, reglas, ct));
            }
            catch (TiendanubeApiException ex) when (ex.Estado is 402 or 403 or 404)
            {
                // Status 402, 403 or 404 on any table request marks the store as lacking the
                // feature. The method still succeeds, with the lists and any tables added before
                // the error.
                dto.SinPlan = true;
                dto.Aviso = "El plan de la tienda no tiene tablas mayoristas: vienen desde el plan Impulso de Tiendanube (una tabla; Escala, tres).";
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                // Any other failure becomes an error. This catch comes after the plan catch, so
                // 402, 403 and 404 never reach it.
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudieron leer las tablas mayoristas de {Alias}", alias);
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudieron leer las tablas mayoristas. Probá de nuevo en un rato."));
            }
            return dto;
        }

        /// <summary>
        /// Una tabla mayorista con todas sus cuentas y los dos precios de cada artículo.
        ///
        /// Deja en la ficha lo que tiene que ver para corregirla antes de tocarla: qué
        /// precio toca a cada artículo, a quiénes se cobra distinto y quiénes compran
        /// por la lista y no ven esta tabla.
        /// </summary>
        public async Task<TiendanubeMayoristaFichaDTO> MayoristaFichaAsync(string? id, short? lista, CancellationToken ct = default)
        {
            TiendanubeMayoristaFichaDTO dto = new();
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            if (error is not null) return Fallar(dto, error);

            // Rules are read before the try; they give the table's saved list and the rules for
            // the price calculation.
            TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
            try
            {
                TiendanubeApiTienda api = _app.Api(conexion!.TiendaId, conexion.Token);
                // With an id, the table is read from the store. Without one, dto.Tabla keeps its
                // default and only the list preview below is built.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    JsonNode? tablaNodo = await api.LeerAsync($"products/price-tables/{Uri.EscapeDataString(id)}", ct);
                    // An answer that is not an object is reported as a table no longer in the
                    // store.
                    if (tablaNodo is not JsonObject tablaObj) return Fallar(dto, ServiceErrorBase.CreateNotFoundError("Esa tabla ya no está en la tienda."));
                    dto.Tabla = await TablaAsync(api, tablaObj, reglas, ct);
                }

                // An explicit list overrides the one saved for this table, so another list can be
                // previewed before saving.
                dto.Tabla.Lista = lista ?? dto.Tabla.Lista;
                // Without any list there are no prices or accounts to show, so only the table data
                // is returned.
                if (dto.Tabla.Lista is not short numero) return dto;

                await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                List<TiendanubeMayoristaPrecioDTO> precios = await PreciosAsync(db, alias, reglas, numero, ct);
                // Both counts cover every SKU, taken before the cut to 60 rows.
                dto.ConPrecio = precios.Count(p => p.Mayorista is not null);
                dto.SinPrecio = precios.Count - dto.ConPrecio;
                // Rows with a wholesale price come first (false sorts before true), then by name;
                // at most 60 are kept.
                dto.Precios = precios.OrderBy(p => p.Mayorista is null).ThenBy(p => p.Nombre).Take(60).ToList();

                // Without a table id nobody is in the table, so every account linked to a store
                // customer shows as fuera.
                Dictionary<long, bool> enLaTabla = string.IsNullOrWhiteSpace(id) ? []
                    : await ClientesDeLaTablaAsync(api, id, ct);

                List<TiendanubeMayoristas.CuentaMayorista> cuentas = await CuentasConLaListaAsync(db, alias, reglas, numero, ct);
                // Accounts linked to a store customer come first, with at most 300 rows. No store
                // customer gives sin-cuenta, and a customer missing from the table gives fuera. A
                // customer in the table gives en-la-tabla when approved and pendiente otherwise.
                dto.Clientes = cuentas.OrderBy(c => c.ClienteTienda is null).Take(300).Select(c =>
                    new TiendanubeMayoristaClienteDTO
                    {
                        Cuenta = $"{c.Numero} · {c.Nombre}",
                        Documento = c.Cuit,
                        Mail = c.Mail,
                        Estado = c.ClienteTienda is { } origen
                            ? (enLaTabla.TryGetValue(origen, out bool enTabla) ? (enTabla ? "en-la-tabla" : "pendiente") : "fuera")
                            : "sin-cuenta"
                    }).ToList();
                return dto;
            }
            catch (TiendanubeApiException ex) when (ex.Estado is 402 or 403)
            {
                // Here only 402 and 403 read as a missing plan; any other API status falls to the
                // general catch.
                return Fallar(dto, ServiceErrorBase.CreateParameterError("El plan de la tienda no tiene tablas mayoristas (vienen desde el plan Impulso)."));
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo leer la tabla mayorista {Id} de {Alias}", id, alias);
                return Fallar(dto, ServiceErrorBase.CreateParameterError("No se pudo leer la tabla. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Crea o cambia una tabla mayorista, guarda de qué lista del ERP salen sus precios
        /// y deja corriendo el pase de precios y clientes.
        /// </summary>
        public async Task<TiendanubeMayoristaFichaDTO> GuardarMayoristaAsync(TiendanubeMayoristaDTO tabla, CancellationToken ct = default)
        {
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            // The checks run in this order: store, name, chosen list, list differing from the
            // published one, list existing in the ERP. Each failure returns a fresh empty ficha
            // carrying its error.
            if (error is not null) return Fallar(new TiendanubeMayoristaFichaDTO(), error);

            if (string.IsNullOrWhiteSpace(tabla.Nombre))
                return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError("Poné el nombre de la tabla (lo ven los mayoristas)."));
            if (tabla.Lista is not short lista)
                return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError("Elegí la lista de precios del ERP de la que salen los precios."));

            TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
            // The wholesale list must differ from reglas.Lista, the list the store is published
            // with.
            if (reglas.Lista == lista)
                return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError("Esa es la lista con la que se publica la tienda: elegí la lista mayorista."));

            await using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
            {
                // The context is disposed right after the existence check, before any call to the
                // store.
                if (!await db.Listaprecios.AsNoTracking().AnyAsync(l => l.Numero == lista, ct))
                    return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError($"La lista {lista} no existe en el ERP."));
            }

            // Sent with a 0.00 default discount and automatic customer approval turned off.
            // Minimums of 0 or less go as null; MinimoPesos 25000 goes as "25000.00".
            Dictionary<string, object?> cuerpo = new()
            {
                ["name"] = tabla.Nombre.Trim(),
                ["default_discount"] = "0.00",
                ["cart_minimum_price"] = tabla.MinimoPesos is > 0
                    ? tabla.MinimoPesos.Value.ToString("0.00", CultureInfo.InvariantCulture) : null,
                ["cart_minimum_quantity"] = tabla.MinimoUnidades is > 0 ? tabla.MinimoUnidades : null,
                ["auto_approve_customers"] = false,
                ["active"] = tabla.Activa
            };

            try
            {
                TiendanubeApiTienda api = _app.Api(conexion!.TiendaId, conexion.Token);
                // A blank Id creates the table; otherwise the given id is updated, escaped for the
                // path.
                JsonNode? nodo = string.IsNullOrWhiteSpace(tabla.Id)
                    ? await api.CrearAsync("products/price-tables", cuerpo, ct)
                    : await api.CambiarAsync($"products/price-tables/{Uri.EscapeDataString(tabla.Id)}", cuerpo, ct);
                // The id returned by the store wins and the sent id is the fallback, so a create
                // whose answer has no id fails just below.
                string? id = TiendanubeApp.Texto(nodo?["id"]) ?? tabla.Id;
                if (string.IsNullOrWhiteSpace(id))
                    return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError("La tienda no devolvió la tabla creada."));

                // Any earlier rule for this table is removed first, keeping one rule per table id;
                // the new rule carries only the table and its list.
                reglas.Mayoristas.RemoveAll(m => m.TablaId == id);
                reglas.Mayoristas.Add(new TiendanubeMayoristaReglaDTO { TablaId = id, Lista = lista });
                // The rules are saved before the ficha is reread, so MayoristaFichaAsync finds the
                // new list through LeerReglasAsync.
                await Conexiones.GuardarReglasAsync(alias, reglas, ct);

                Anotar(alias, "Tabla mayorista «" + tabla.Nombre.Trim() + "»",
                    string.IsNullOrWhiteSpace(tabla.Id)
                        ? $"Se creó con la lista {lista} del ERP; se le pasan los precios y los clientes."
                        : "Se cambió; se vuelven a pasar los precios y los clientes.");
                // The response does not wait for prices and customers to be passed; that runs on
                // its own.
                Sincronizar(alias, id);
                // A null list makes the ficha use the rule just saved.
                return await MayoristaFichaAsync(id, null, ct);
            }
            catch (TiendanubeApiException ex) when (ex.Estado is 402 or 403
                || ex.Message.Contains("could not be created", StringComparison.OrdinalIgnoreCase))
            {
                // Status 402 or 403, or an API message saying the table could not be created, is
                // reported as a plan limit that names the store's current plan.
                return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError(
                    "Tiendanube no dejó crear la tabla: las tablas mayoristas vienen desde el plan Impulso (una tabla; Escala, tres) y la tienda está en el plan «"
                    + (conexion!.Tienda.Plan ?? "sin dato") + "»."));
            }
            catch (TiendanubeApiException ex) when (ex.Definitivo && !ex.SinPermiso)
            {
                // Reached by other definitive API errors that are not permission errors; the order
                // of the catches decides which message wins.
                MyLogger.logger.Warning(ex, "Tiendanube: la tienda no aceptó la tabla mayorista de {Alias}", alias);
                return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError("La tienda no aceptó la tabla: puede que el plan no admita otra más."));
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or TiendanubeApiException) && !ct.IsCancellationRequested)
            {
                // Remaining network, timeout and API errors on a live request.
                MyLogger.logger.Warning(ex, "Tiendanube: no se pudo grabar la tabla mayorista de {Alias}", alias);
                return Fallar(new TiendanubeMayoristaFichaDTO(), ServiceErrorBase.CreateParameterError("No se pudo hablar con la tienda. Probá de nuevo en un rato."));
            }
        }

        /// <summary>Pasa los precios y los clientes de la tabla en segundo plano.</summary>
        private void Sincronizar(string alias, string tablaId)
        {
            // Runs on the thread pool in its own DI scope with no cancellation, so it goes on
            // after the request ends. Nothing awaits the task, so failures are only logged.
            Task.Run(async () =>
            {
                using IServiceScope scope = _scopes.CreateScope();
                try
                {
                    await scope.ServiceProvider.GetRequiredService<TiendanubeMayoristas>()
                        .SincronizarAsync(alias, tablaId, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Tiendanube: no se pudo pasar la tabla mayorista {Tabla} de {Alias}", tablaId, alias);
                }
            });
        }

        /// <summary>
        /// Los clientes de una tabla y si ya están aprobados, página a página (50 → 50).
        ///
        /// Hecho aparte de <see cref="MayoristaFichaAsync"/> para no acumular variables en
        /// el método de la ficha, que ya tenía demasiados caminos.
        /// </summary>
        private static async Task<Dictionary<long, bool>> ClientesDeLaTablaAsync(TiendanubeApiTienda api, string id, CancellationToken ct)
        {
            // Keyed by store customer id; true means approved.
            Dictionary<long, bool> clientes = [];
            // Up to 40 pages of 50, so at most 2000 customers.
            for (int pagina = 1; pagina <= 40; pagina++)
            {
                JsonNode? lote = await api.LeerAsync(
                    $"products/price-tables/{Uri.EscapeDataString(id)}/customers?per_page=50&page={pagina}", ct);
                // Customers sit under price_table.customers; any other shape gives an empty page
                // and ends the loop.
                List<JsonObject> fila = (lote?["price_table"]?["customers"] as JsonArray)?.OfType<JsonObject>().ToList()
                    ?? [];
                // Entries with unparsable ids are skipped, and a repeated id keeps its last value.
                // A present, non-null approved_at means approved.
                foreach (JsonObject c in fila)
                    if (long.TryParse(TiendanubeApp.Texto(c["id"]), out long origen))
                        clientes[origen] = c["approved_at"] is not null && c["approved_at"]!.GetValueKind() != JsonValueKind.Null;
                if (fila.Count < 50) break;
            }
            return clientes;
        }

        /// <summary>
        /// Cómo queda cada artículo con la lista elegida: el de la tienda y el de la
        /// lista mayorista, para mostrarlos lado a lado antes de guardar.
        /// </summary>
        private async Task<List<TiendanubeMayoristaPrecioDTO>> PreciosAsync(
            SabioDbContext.SabioDbContext db, string alias, TiendanubeReglasDTO reglas, short lista, CancellationToken ct)
        {
            // Maps each SKU to its product and variant in the cached map; every SKU in the store
            // gets a row.
            Dictionary<string, (TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante)> porSku = _mapa.Leer(alias).PorSku();
            // Prices for the wholesale list use the rules built for that list, computed for all
            // SKUs in one call.
            Dictionary<string, TiendanubePublicable> mayorista = await _calculo.CalcularAsync(
                db, TiendanubeMayoristas.ReglasDeLista(reglas, lista), porSku.Keys.ToList(), ct);

            // Tienda shows the promotional price when there is one, else the regular price.
            // Mayorista stays null when the calculation returned nothing for the SKU, which the
            // ficha counts as sin precio. A variant with values is named «product · value ·
            // value».
            return porSku.Select(p => new TiendanubeMayoristaPrecioDTO
            {
                Nombre = p.Value.Variante.Valores.Count > 0
                    ? p.Value.Producto.Nombre + " · " + string.Join(" · ", p.Value.Variante.Valores)
                    : p.Value.Producto.Nombre,
                Sku = p.Key,
                Tienda = p.Value.Variante.Promocional ?? p.Value.Variante.Precio,
                Mayorista = mayorista.GetValueOrDefault(p.Key)?.Precio
            }).ToList();
        }

        /// <summary>
        /// Las cuentas de ventas de la lista elegida, en el orden en que se pasan.
        ///
        /// Y cuáles de ellas compran a nombre de un cliente de la tienda.
        /// </summary>
        private async Task<List<TiendanubeMayoristas.CuentaMayorista>> CuentasConLaListaAsync(
            SabioDbContext.SabioDbContext db, string alias, TiendanubeReglasDTO reglas, short lista, CancellationToken ct)
        {
            // Without an order voucher in the rules the field is 0; otherwise it comes from that
            // voucher's configuration and goes to CuentasDeLaListaAsync.
            int campoCta = string.IsNullOrWhiteSpace(reglas.ComprobantePedido) ? 0
                : (await _sistemaConfig.GetConfigComprobanteNoContableAsync(alias, reglas.ComprobantePedido)).CampoCtaParaListaPorDefecto;
            List<TiendanubeMayoristas.CuentaMayorista> cuentas = await TiendanubeMayoristas.CuentasDeLaListaAsync(db, lista, campoCta, ct);

            // The connection is read again here. Matching with store customers is skipped when
            // there is no connection or no account.
            TiendanubeConexion? comercio = await Conexiones.LeerAsync(alias, ct);
            if (comercio is not null && cuentas.Count > 0)
                await TiendanubeMayoristas.CruzarConLaTiendaAsync(_app.Api(comercio.TiendaId, comercio.Token), cuentas, ct);
            return cuentas;
        }

        // --------------------------- Ofertas ---------------------------

        /// <summary>
        /// Artículos con oferta en la tienda y cuándo vence cada una según el ERP.
        /// </summary>
        public async Task<TiendanubeOfertasErpDTO> OfertasErpAsync(CancellationToken ct = default)
        {
            TiendanubeOfertasErpDTO dto = new();
            (string @alias, TiendanubeConexion? conexion, ErrorModelDTO? error) = await TiendaAsync(ct);
            if (error is not null) return Fallar(dto, error);

            TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
            // The offers setting from the rules is returned even when no SKU has an offer.
            dto.Prendidas = reglas.Ofertas;

            // Only variants with a promotional price in the cached map are listed.
            List<KeyValuePair<string, (TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante)>> conOferta =
                _mapa.Leer(alias).PorSku().Where(p => p.Value.Variante.Promocional is not null).ToList();
            // Returning early avoids opening the ERP database when there is nothing to compute.
            if (conOferta.Count == 0) return dto;

            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // Computed with the store's own rules, so OfertaVence is the end date the ERP gives
            // for each SKU.
            Dictionary<string, TiendanubePublicable> calculado = await _calculo
                .CalcularAsync(db, reglas, conOferta.Select(p => p.Key).ToList(), ct);

            // Offers without an end date sort last through DateTime.MaxValue, then by name.
            dto.Ofertas = conOferta.Select(p => new TiendanubeOfertaErpDTO
            {
                Nombre = p.Value.Variante.Valores.Count > 0
                    ? p.Value.Producto.Nombre + " · " + string.Join(" · ", p.Value.Variante.Valores)
                    : p.Value.Producto.Nombre,
                Sku = p.Key,
                Precio = p.Value.Variante.Precio,
                Promocional = p.Value.Variante.Promocional,
                Vence = calculado.GetValueOrDefault(p.Key)?.OfertaVence
            }).OrderBy(o => o.Vence ?? DateTime.MaxValue).ThenBy(o => o.Nombre).ToList();
            return dto;
        }

        // --------------------------- Compartido ---------------------------

        private static async Task<List<JsonObject>> ListaAsync(TiendanubeApiTienda api, string ruta, CancellationToken ct)
        {
            JsonNode? nodo = await api.LeerAsync(ruta, ct);
            // Any response that is not an array gives an empty list, which the paging callers read
            // as the end.
            return nodo is JsonArray a ? a.OfType<JsonObject>().ToList() : [];
        }

        /// <summary>
        /// Every entry is an outbound, successful event under «promociones»; failures go only to
        /// the logger.
        /// </summary>
        private void Anotar(string alias, string que, string detalle)
            => _actividad.Registrar(alias, new TiendanubeActividadDTO
            {
                Sentido = TiendanubeSentido.Salida, Resultado = TiendanubeResultado.Ok,
                Que = que, Detalle = detalle, Evento = "promociones"
            });
    }
}
