/*
 * Lists the account's Mercado Libre seller promotions, works out what each listing would earn in
 * them, and adds or removes listings or a listing's own discount in the background.
 * PromocionesAsync and DetalleAsync read promotions from the API and send each promotion's items
 * through ItemsAsync, which keeps only listings found in the local map and hands them to
 * CalcularAsync to fill in fee, net amount, cost and margin. ItemsAsync results are kept in the
 * static Leidas cache per alias and promotion, shared by every instance, for ten minutes. Accion
 * only validates and starts AccionAparteAsync, which calls the API once per listing, refreshes the
 * map, drops that alias's cache entries and reports progress and the outcome through the activity
 * service. Errors are returned as failed DTOs through Fallar instead of being thrown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>Las promociones propias de la cuenta en Mercado Libre: que las ves
    /// todas, que agregás o sacás publicaciones, y que ponés descuento propio.</summary>
    public sealed class MercadoLibrePromocionesService : ServiceErrorBase, IMercadoLibrePromocionesService
    {
        /// <summary>
        /// How long an ItemsAsync result stays usable: the expiry is stored as DateTime.UtcNow plus
        /// this span and compared against DateTime.UtcNow on the next read.
        /// </summary>
        private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(10);

        /// <summary>Lo leído y calculado de cada promoción, con su vigencia: entrar y
        /// salir no lo vuelve a pedir a Mercado Libre.</summary>
        private static readonly ConcurrentDictionary<string, (DateTime Hasta, List<MercadoLibrePromocionItemDTO> Items)> Leidas =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Spanish label for each promotion type code, matched case-insensitively; lookups use
        /// GetValueOrDefault(tipo, tipo), so an unknown code is shown as the raw code itself.
        /// </summary>
        private static readonly Dictionary<string, string> Tipos = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DEAL"] = "Campaña de Mercado Libre",
            ["MARKETPLACE_CAMPAIGN"] = "Co-fondeada (aporta Mercado Libre)",
            ["VOLUME"] = "Descuento por cantidad",
            ["DOD"] = "Oferta del día",
            ["LIGHTNING"] = "Oferta relámpago",
            ["PRE_NEGOTIATED"] = "Descuento pre-acordado",
            ["SELLER_CAMPAIGN"] = "Campaña propia",
            ["SMART"] = "Co-fondeada automática",
            ["PRICE_MATCHING"] = "Precios competitivos",
            ["UNHEALTHY_STOCK"] = "Liquidación de stock en Full",
            ["PRICE_DISCOUNT"] = "Descuento propio",
        };

        /// <summary>Las que necesitan el precio al sumar la publicación.</summary>
        private static readonly HashSet<string> ConPrecio = new(StringComparer.OrdinalIgnoreCase)
        {
            "DEAL", "DOD", "LIGHTNING", "SELLER_CAMPAIGN", "PRICE_DISCOUNT",
        };

        /// <summary>Las que necesitan el <c>offer_id</c> que manda el candidato.</summary>
        private static readonly HashSet<string> ConOferta = new(StringComparer.OrdinalIgnoreCase)
        {
            "PRE_NEGOTIATED", "SMART", "PRICE_MATCHING", "UNHEALTHY_STOCK",
        };

        /// <summary>
        /// Used only to read the alias and the user name from the current request's claims; Accion
        /// reads both before starting the background job, and AccionAparteAsync never touches this
        /// accessor.
        /// </summary>
        private readonly IHttpContextAccessor _contexto;
        /// <summary>
        /// Opens a database context per alias, used in CalcularAsync to resolve article links and
        /// costs.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        /// <summary>
        /// Supplies the API client, the connection (seller id and account) and the stored pricing
        /// rules for an alias; ApiAsync throws MercadoLibreSinConexionException when there is no
        /// connection.
        /// </summary>
        private readonly MercadoLibreConexiones _conexiones;
        /// <summary>
        /// Local map of the account's listings per alias and seller: read to filter promotion items
        /// down to known listings, and written after each action so it reflects the new state.
        /// </summary>
        private readonly MercadoLibreMapa _mapa;
        /// <summary>
        /// Computes the cost breakdown per article code; CalcularAsync reads Costo and Iva from its
        /// Desglose.
        /// </summary>
        private readonly MercadoLibreCalculo _calculo;
        /// <summary>
        /// Starts, advances, finishes and logs background jobs; EmpezarTrabajo returning false
        /// makes Accion refuse to start another one.
        /// </summary>
        private readonly MercadoLibreActividad _actividad;

        /// <summary>Tope de publicaciones que se leen por promoción.</summary>
        private const int TopeItems = 1000;

        public MercadoLibrePromocionesService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            MercadoLibreConexiones conexiones,
            MercadoLibreMapa mapa,
            MercadoLibreCalculo calculo,
            MercadoLibreActividad actividad,
            IServiceScopeFactory scopes)
        {
            _contexto = httpContextAccessor;
            _dbFactory = dbFactory;
            _conexiones = conexiones;
            _mapa = mapa;
            _calculo = calculo;
            _actividad = actividad;
        }

        /// <summary>
        /// Company alias from the claims, trimmed and lowercased so the connection, map, database
        /// and cache keys all use the same form; null when there is no request or no alias claim.
        /// </summary>
        private string? Alias()
        {
            var http = _contexto.HttpContext;
            return http == null ? null : Extensions.ClaimsPrincipalExtensions.GetAlias(http.User)?.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// User name written into the activity log; null outside a request, in which case the log
        /// says "Un usuario".
        /// </summary>
        private string? Usuario()
        {
            var http = _contexto.HttpContext;
            return http == null ? null : Extensions.ClaimsPrincipalExtensions.GetUser(http.User);
        }

        /// <summary>
        /// Lists every promotion, counts candidates, added and worthwhile listings for each one
        /// still open, and builds the own-discount rows for listings that are in no campaign.
        /// </summary>
        public async Task<MercadoLibrePromocionesDTO> PromocionesAsync(CancellationToken ct = default)
        {
            var dto = new MercadoLibrePromocionesDTO();
            var alias = Alias();
            // Without an alias nothing can be looked up, so the method returns an unauthorized
            // error before calling the API.
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            try
            {
                // Both calls may throw MercadoLibreSinConexionException, which the first catch
                // below turns into a parameter error.
                var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
                // Suffix added to every API URL; it is non-empty only for test accounts.
                var v = Version(conexion);
                var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
                // The minimum margin travels with the response so the client can compare margins
                // against the same threshold that sets Conviene.
                dto.MargenMinimo = reglas.MargenMinimo;

                // Offset paging of 50 per page. With a total of 120 the offsets are 0, 50 and 100;
                // after the third page desde is 150, which is not below 120, so the loop stops. A
                // missing total counts as 0, so only the first page is read.
                var desde = 0;
                JsonNode? raiz;
                do
                {
                    raiz = await api.LeerAsync(
                        $"seller-promotions/users/{conexion.VendedorId}?app_version=v2{v}&offset={desde}&limit=50",
                        ct);
                    // A page without a results array adds nothing, but the offset still advances.
                    foreach (var nodo in (raiz?["results"] as JsonArray ?? new JsonArray()).OfType<JsonNode>())
                    {
                        dto.Promociones.Add(Promocion(nodo));
                    }

                    desde += 50;
                }
                while (desde < (MercadoLibreApp.Numero(raiz?["paging"]?["total"]) ?? 0));

                // Las publicaciones de cada promoción que todavía se puede cambiar
                foreach (var promocion in dto.Promociones.Where(p => p.Estado != "finished"))
                {
                    // Finished promotions are skipped; for the others this may come from the cache
                    // instead of the API.
                    var items = await ItemsAsync(api, v, alias, conexion.VendedorId, reglas, promocion, ct);
                    // Candidata means the listing can still be added, while started or pending
                    // means it is already in the promotion; Convienen counts only candidates whose
                    // margin meets the minimum, so rows with unknown margin are never counted.
                    promocion.Candidatas = items.Count(i => i.Estado == "candidate");
                    promocion.Sumadas = items.Count(i => i.Estado is "started" or "pending");
                    promocion.Convienen = items.Count(i => i.Estado == "candidate" && i.Conviene == true);
                }

                // Open promotions come before finished ones (false sorts first). Within each group
                // they are ordered by deadline, then by finish date, and those with neither come
                // last. For example, one with a deadline tomorrow comes before one that only has a
                // finish date next week.
                dto.Promociones = dto.Promociones
                    .OrderBy(p => p.Estado == "finished")
                    .ThenBy(p => p.Limite ?? p.Hasta ?? DateTime.MaxValue)
                    .ToList();

                // Las publicaciones activas o pausadas que no están en ninguna campaña:
                // con esas se arma el descuento propio.
                var mapa = _mapa.Leer(alias, conexion.VendedorId);
                // Listings with a positive original price, no campaign and status active or
                // paused. Each becomes a row marked "started", with today's price taken from the
                // original price and the current price as the discounted one.
                var sueltas = mapa.Items.Values
                    .Where(i => i.PrecioOriginal is > 0 && i.Campanias.Count == 0
                        && i.Estado is "active" or "paused")
                    .ToList();
                // No promotion is passed, so CalcularAsync uses the row's price as the amount
                // charged, without any Mercado Libre contribution.
                dto.Descuentos = await CalcularAsync(api, alias, conexion.VendedorId, reglas,
                    sueltas.Select(i => (i, new MercadoLibrePromocionItemDTO
                    {
                        Id = i.Id,
                        Estado = "started",
                        PrecioHoy = i.PrecioOriginal,
                        Precio = i.Precio,
                    })).ToList(), null, ct);

                return dto;
            }
            catch (MercadoLibreSinConexionException exception)
            {
                // Only these three kinds of exception are turned into a failed DTO; any other
                // exception reaches the caller.
                return Fallar(dto, CreateParameterError(exception.Message));
            }
            catch (MercadoLibreApiException exception)
            {
                return Fallar(dto, CreateParameterError(Rechazo(exception)));
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                // Covers network errors as well as timeouts and cancellations of ct, which surface
                // as TaskCanceledException.
                return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Detail of one promotion with all its rows; id and tipo are escaped into the URL because
        /// they come from the caller.
        /// </summary>
        public async Task<MercadoLibrePromocionDetalleDTO> DetalleAsync(string id, string tipo, CancellationToken ct = default)
        {
            var dto = new MercadoLibrePromocionDetalleDTO();
            var alias = Alias();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            try
            {
                var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
                var v = Version(conexion);
                var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
                dto.MargenMinimo = reglas.MargenMinimo;

                var raiz = await api.LeerAsync(
                    $"seller-promotions/promotions/{Uri.EscapeDataString(id)}?promotion_type={Uri.EscapeDataString(tipo)}&app_version=v2{v}", ct);
                // When the API returns nothing, a minimal promotion with only id, type and label
                // is used, so its items can still be read.
                dto.Promocion = raiz == null ? new MercadoLibrePromocionDTO { Id = id, Tipo = tipo, TipoTexto = Tipos.GetValueOrDefault(tipo, tipo) } : Promocion(raiz);
                // May return the cached list, which is the same list instance held in Leidas.
                dto.Items = await ItemsAsync(api, v, alias, conexion.VendedorId, reglas, dto.Promocion, ct);
                // Same counting rules as in PromocionesAsync, so the list and the detail show the
                // same figures.
                dto.Promocion.Candidatas = dto.Items.Count(i => i.Estado == "candidate");
                dto.Promocion.Sumadas = dto.Items.Count(i => i.Estado is "started" or "pending");
                dto.Promocion.Convienen = dto.Items.Count(i => i.Estado == "candidate" && i.Conviene == true);
                return dto;
            }
            catch (MercadoLibreSinConexionException exception)
            {
                return Fallar(dto, CreateParameterError(exception.Message));
            }
            catch (MercadoLibreApiException exception)
            {
                return Fallar(dto, CreateParameterError(Rechazo(exception)));
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Validates the request and, if a job can start, hands it to a background task; it returns
        /// at once with EnSegundoPlano set and never waits for Mercado Libre.
        /// </summary>
        public MercadoLibreResultadoDTO Accion(MercadoLibrePromocionAccionRequestDTO pedido)
        {
            var resultado = new MercadoLibreResultadoDTO();
            var alias = Alias();
            if (alias == null)
            {
                return Fallar(resultado, CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // sin repetidas: el mismo ítem dos veces correría dos llamados enfrentados
            var items = pedido.Items
                .Where(i => !string.IsNullOrWhiteSpace(i.Id))
                .GroupBy(i => i.Id)
                .Select(g => g.Last())
                .ToList();
            // An unknown action and an empty list both get the same message.
            if (pedido.Accion is not ("sumar" or "quitar" or "descuento" or "quitar-descuento") || items.Count == 0)
            {
                return Fallar(resultado, CreateParameterError("Elegí al menos una publicación."));
            }

            // Adding to or removing from a campaign needs its id and type; the two discount
            // actions don't, since their type is always PRICE_DISCOUNT.
            if (pedido.Accion is "sumar" or "quitar" && (string.IsNullOrWhiteSpace(pedido.PromocionId) || string.IsNullOrWhiteSpace(pedido.Tipo)))
            {
                return Fallar(resultado, CreateParameterError("Falta la promoción."));
            }

            // For types that set a price, every listing must carry a positive price; the first one
            // that doesn't is named in the error.
            if (pedido.Accion == "sumar" && ConPrecio.Contains(pedido.Tipo))
            {
                var porElPrecio = items.FirstOrDefault(i => i.Precio is null or <= 0);
                if (porElPrecio != null)
                {
                    return Fallar(resultado, CreateParameterError($"Poné el precio de {porElPrecio.Id} en la promoción."));
                }
            }

            if (pedido.Accion == "descuento")
            {
                // The discounted price must be positive and, when today's price is known and
                // positive, below it. With PrecioHoy 1000, a price of 1000 is rejected and 950 is
                // accepted; with no PrecioHoy, only positivity is checked.
                var inflado = items.FirstOrDefault(i => i.Precio is null or <= 0 || (i.PrecioHoy is > 0 && i.Precio >= i.PrecioHoy));
                if (inflado != null)
                {
                    return Fallar(resultado, CreateParameterError($"El precio con descuento de {inflado.Id} tiene que ser menor al de hoy."));
                }

                // Dates default to today and seven days after the start, and both are cut to the
                // day.
                var dDesde = (pedido.Desde ?? DateTime.Today).Date;
                var dHasta = (pedido.Hasta ?? dDesde.AddDays(7)).Date;
                // From today to today plus 14 days passes (exactly 14 days); plus 15 fails, and so
                // does any start before today.
                if (dDesde < DateTime.Today || dHasta < dDesde || (dHasta - dDesde).TotalDays > 14)
                {
                    return Fallar(resultado, CreateParameterError("El descuento propio va de hoy en adelante y dura hasta 14 días."));
                }

                // The normalized dates are written back because AccionAparteAsync reads
                // pedido.Desde and pedido.Hasta with the null-forgiving operator.
                pedido.Desde = dDesde;
                pedido.Hasta = dHasta;
            }

            // Cada publicación es un llamado aparte: de a 500 por pasada.
            if (items.Count > 500)
            {
                return Fallar(resultado, CreateParameterError("De a 500 publicaciones por vez."));
            }

            // The default arm is "quitar-descuento", since validation leaves only four possible
            // actions; the name labels the job's progress and the reply.
            var nombre = pedido.Accion switch
            {
                "sumar" => "Sumando publicaciones a la promoción",
                "quitar" => "Sacando publicaciones de la promoción",
                "descuento" => "Aplicando el descuento",
                _ => "Quitando el descuento",
            };
            // The listing count is the job's total for progress; when another job is running,
            // nothing is started.
            if (!_actividad.EmpezarTrabajo(alias, nombre, items.Count))
            {
                return Fallar(resultado, CreateParameterError("Ya hay un trabajo en marcha. Esperá a que termine."));
            }

            // Read now, while the request is still available, and passed to the task as a value.
            var usuario = Usuario();
            // Not awaited: the outcome reaches the user only through _actividad. The task shares
            // pedido and the deduplicated items list.
            _ = Task.Run(() => AccionAparteAsync(alias, pedido, items, usuario));
            resultado.EnSegundoPlano = true;
            // Uses the singular for exactly one listing, the plural otherwise.
            resultado.Mensaje = $"{nombre}: {items.Count} {(items.Count == 1 ? "publicación" : "publicaciones")}. El avance se ve acá mismo.";
            return resultado;
        }

        /// <summary>
        /// Builds own-discount rows for up to 100 chosen listings, reading each one's
        /// PRICE_DISCOUNT entry from the API to show the current, suggested and allowed prices.
        /// </summary>
        public async Task<MercadoLibrePromocionDetalleDTO> DescuentoAsync(List<string> ids, CancellationToken ct = default)
        {
            var dto = new MercadoLibrePromocionDetalleDTO
            {
                Promocion = new MercadoLibrePromocionDTO
                {
                    Tipo = "PRICE_DISCOUNT",
                    TipoTexto = Tipos["PRICE_DISCOUNT"],
                    DefinePrecio = true,
                },
            };
            var alias = Alias();
            if (alias == null)
            {
                return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // sin repetidas y de a cien
            ids = ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().Take(100).ToList();
            // Counted after dropping blanks, removing duplicates and keeping the first 100.
            if (ids.Count == 0)
            {
                return Fallar(dto, CreateParameterError("Elegí al menos una publicación."));
            }

            try
            {
                var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
                var v = Version(conexion);
                var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
                dto.MargenMinimo = reglas.MargenMinimo;

                // Ids missing from the local map are skipped without an error, so the result can
                // have fewer rows than ids.
                var cuenta = _mapa.Leer(alias, conexion.VendedorId);
                var filas = new List<(MercadoLibreItemMapa Pieza, MercadoLibrePromocionItemDTO Fila)>();
                foreach (var id in ids)
                {
                    if (!cuenta.Items.TryGetValue(id, out var pieza))
                    {
                        continue;
                    }

                    // las promociones de la publicación: de ahí sale la del descuento propio
                    var ofertas = await api.LeerAsync(
                        "seller-promotions/items/" + Uri.EscapeDataString(id) + "?app_version=v2" + v, ct) as JsonArray ?? new JsonArray();
                    // A response that is not an array is treated as empty; then descuento is null,
                    // and every value read from it is null too.
                    var descuento = ofertas.OfType<JsonNode>()
                        .FirstOrDefault(p => MercadoLibreApp.Texto(p["type"]) == "PRICE_DISCOUNT");
                    var sugerido = MercadoLibreApp.Numero(descuento?["suggested_discounted_price"]);
                    var maximo = MercadoLibreApp.Numero(descuento?["max_discounted_price"]);
                    var precio = MercadoLibreApp.Numero(descuento?["price"]);
                    // Estado is "no" when the listing has no PRICE_DISCOUNT entry. Today's price
                    // falls back from the API's original price to the map's original price, then
                    // to the map's price. Precio keeps an existing positive price, otherwise the
                    // suggested one, otherwise the maximum: price 0, suggested 850, maximum 900
                    // gives 850.
                    filas.Add((pieza, new MercadoLibrePromocionItemDTO
                    {
                        Id = id,
                        Estado = MercadoLibreApp.Texto(descuento?["status"]) ?? "no",
                        PrecioHoy = MercadoLibreApp.Numero(descuento?["original_price"]) ?? pieza.PrecioOriginal ?? pieza.Precio,
                        Precio = precio is > 0 ? precio : sugerido ?? maximo,
                        Minimo = MercadoLibreApp.Numero(descuento?["min_discounted_price"]),
                        Maximo = maximo,
                        Sugerido = sugerido,
                    }));
                }

                // PRICE_DISCOUNT is not a co-funded type, so each row is charged its own price.
                dto.Items = await CalcularAsync(api, alias, conexion.VendedorId, reglas, filas, dto.Promocion, ct);
                return dto;
            }
            catch (MercadoLibreSinConexionException exception)
            {
                return Fallar(dto, CreateParameterError(exception.Message));
            }
            catch (MercadoLibreApiException exception)
            {
                return Fallar(dto, CreateParameterError(Rechazo(exception)));
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                return Fallar(dto, CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>Corre la acción publicación por publicación en segundo plano, con el
        /// avance y el registro de lo hecho.</summary>
        private async Task AccionAparteAsync(
            string alias,
            MercadoLibrePromocionAccionRequestDTO pedido,
            List<MercadoLibrePromocionItemDTO> items,
            string? usuario)
        {
            // hechos counts listings whose action succeeded; fallas gathers one entry per rejected
            // listing, plus one with key "-" if the whole run stops.
            int hechos = 0;
            var fallas = new List<MercadoLibreOpcionDTO>();
            try
            {
                // There is no request token here, so every call passes CancellationToken.None and
                // the job runs to the end whatever happens to the client.
                var (api, conexion) = await _conexiones.ApiAsync(alias, CancellationToken.None);
                var v = Version(conexion);
                // Listings are handled one at a time: one write call and then one read of the
                // listing.
                foreach (var item in items)
                {
                    var ruta = $"seller-promotions/items/{Uri.EscapeDataString(item.Id)}";
                    try
                    {
                        switch (pedido.Accion)
                        {
                            case "sumar":
                            {
                                // Base body for joining a promotion; price and offer fields are
                                // added below only for the types that use them.
                                var cuerpo = new Dictionary<string, object?>
                                {
                                    ["promotion_id"] = pedido.PromocionId,
                                    ["promotion_type"] = pedido.Tipo,
                                };
                                // Accion has already checked that every listing of these types
                                // carries a positive price.
                                if (ConPrecio.Contains(pedido.Tipo))
                                {
                                    cuerpo["deal_price"] = item.Precio;
                                }

                                // offer_id is sent only for types that use one, and only if the
                                // row carries it.
                                if (ConOferta.Contains(pedido.Tipo) && item.OfertaId != null)
                                {
                                    cuerpo["offer_id"] = item.OfertaId;
                                }

                                await api.CrearAsync($"{ruta}?app_version=v2{v}", cuerpo, CancellationToken.None);
                                break;
                            }

                            case "quitar":
                            {
                                // Removal goes in the query string; PromocionId is non-null
                                // because Accion checks it for both "sumar" and "quitar". offer_id
                                // is appended only when the row has one.
                                var borrar = $"{ruta}?promotion_type={Uri.EscapeDataString(pedido.Tipo)}&promotion_id={Uri.EscapeDataString(pedido.PromocionId!)}" +
                                    (item.OfertaId == null ? string.Empty : "&offer_id=" + Uri.EscapeDataString(item.OfertaId))
                                    + "&app_version=v2" + v;
                                await api.BorrarAsync(borrar, CancellationToken.None);
                                break;
                            }

                            // Dates are sent as the day with a fixed T00:00:00 time, formatted
                            // with the invariant culture so the output does not depend on the
                            // server's culture.
                            case "descuento":
                            {
                                // el precio y las fechas del descuento propio
                                await api.CrearAsync($"{ruta}?app_version=v2{v}", new Dictionary<string, object?>
                                {
                                    ["deal_price"] = item.Precio,
                                    ["promotion_type"] = "PRICE_DISCOUNT",
                                    ["start_date"] = pedido.Desde!.Value.ToString("yyyy-MM-dd'T'00:00:00", CultureInfo.InvariantCulture),
                                    ["finish_date"] = pedido.Hasta!.Value.ToString("yyyy-MM-dd'T'00:00:00", CultureInfo.InvariantCulture),
                                }, CancellationToken.None);
                                break;
                            }

                            // "quitar-descuento": removes the listing's PRICE_DISCOUNT by type
                            // alone, with no promotion id.
                            default:
                            {
                                await api.BorrarAsync($"{ruta}?promotion_type=PRICE_DISCOUNT&app_version=v2{v}", CancellationToken.None);
                                break;
                            }
                        }

                        // After a successful change the listing is read back and stored in the
                        // map, so its campaigns and price are current; a null response leaves the
                        // map as it was.
                        hechos++;
                        var publicacion = await api.LeerAsync(
                            "items/" + Uri.EscapeDataString(item.Id), CancellationToken.None);
                        if (publicacion != null)
                        {
                            _mapa.Guardar(alias, conexion.VendedorId, MercadoLibreMapa.DesdeItem(publicacion));
                        }
                    }
                    catch (MercadoLibreApiException exception)
                    {
                        // A rejection affects only this listing: it is recorded with the
                        // translated reason and the loop goes on.
                        fallas.Add(new MercadoLibreOpcionDTO { Clave = item.Id, Texto = Explicar(exception) });
                    }

                    // Progress counts every listing processed, whether it succeeded or failed.
                    _actividad.AvanzarTrabajo(alias, hechos + fallas.Count);
                }
            }
            catch (Exception exception)
            {
                // A lost connection, a timeout or any other error stops the remaining listings and
                // is reported as a single failure with key "-".
                fallas.Add(new MercadoLibreOpcionDTO
                {
                    Clave = "-",
                    Texto = exception switch
                    {
                        MercadoLibreSinConexionException sin => sin.Message,
                        MercadoLibreApiException rechazo => Rechazo(rechazo),
                        _ => "Mercado Libre no respondió.",
                    },
                });
            }

            // Lo leído de esta cuenta ya no vale: se olvida para que la próxima entrada
            // vuelva a buscar.
            foreach (var clave in Leidas.Keys.Where(k => k.StartsWith(alias + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Every cache entry for this alias is removed, even after an error, so the next
                // read asks the API again; the keys are copied to a list before any is removed.
                Leidas.TryRemove(clave, out _);
            }

            // Past-tense wording for the final message, with "quitar-descuento" again in the
            // default arm.
            var participio = pedido.Accion switch
            {
                "sumar" => "sumadas a la promoción",
                "quitar" => "fuera de la promoción",
                "descuento" => "con el descuento",
                _ => "sin el descuento",
            };
            // Only the first failure is detailed. With 8 listings added and 2 rejected, the
            // message reads "8 sumadas a la promoción; 2 no: ", followed by the first failure's
            // key and text.
            var mensaje = fallas.Count == 0
                ? $"Listo: {hechos} {(hechos == 1 ? "publicación" : "publicaciones")} {participio}."
                : $"{hechos} {participio}; {fallas.Count} no: {fallas[0].Clave}: {fallas[0].Texto}";
            // The job is marked as failed as soon as there is one failure of any kind.
            _actividad.TerminarTrabajo(alias, mensaje, fallas.Count > 0);
            // Detalle adds how many more failures there were beyond the first, Recurso lists at
            // most the first 10 listing ids, and any failure records the job as Bloqueado.
            _actividad.Registrar(alias, new MercadoLibreActividadDTO
            {
                Sentido = MercadoLibreSentido.Interno,
                Que = pedido.Accion is "sumar" or "quitar" ? "Promoción de Mercado Libre" : "Descuento propio",
                Detalle = (usuario ?? "Un usuario") + ": " + mensaje + (fallas.Count > 1 ? $" (y {fallas.Count - 1} más con problemas)" : string.Empty),
                Evento = "promociones",
                Recurso = string.Join(",", items.Select(i => i.Id).Take(10)),
                Resultado = fallas.Count == 0 ? MercadoLibreResultado.Aplicado : MercadoLibreResultado.Bloqueado,
            });
        }

        /// <summary>Traduce la respuesta de Mercado Libre; si no figura en las conocidas
        /// y trae un texto, lo deja como vino.</summary>
        private static string Explicar(MercadoLibreApiException ex)
        {
            // The checks run in order and the first match wins; status 423 is only looked at when
            // no text matched, and anything left falls back to Rechazo.
            var mensaje = ex.Mensaje;
            if (mensaje.Contains("not_in_range", StringComparison.OrdinalIgnoreCase))
                return "El descuento tiene que estar entre el 5 % y el 80 %.";
            if (mensaje.Contains("credibility", StringComparison.OrdinalIgnoreCase))
                return "Mercado Libre no lo toma como descuento creíble: bajá más el precio.";
            if (mensaje.Contains("percent_difference", StringComparison.OrdinalIgnoreCase))
                return "La diferencia con el precio para los mejores compradores es muy chica.";
            if (mensaje.Contains("reputation", StringComparison.OrdinalIgnoreCase))
                return "Mercado Libre pide reputación verde para los descuentos.";
            if (mensaje.Contains("No candidates", StringComparison.OrdinalIgnoreCase))
                return "Mercado Libre todavía no habilita descuentos para esta publicación (pide reputación verde, que sea nueva y esté activa, y una venta al precio de hoy).";
            if (ex.Estado == 423)
                return "Mercado Libre tiene la publicación ocupada: probá de nuevo en unos segundos.";
            return Rechazo(ex);
        }

        /// <summary>Cuando la API no da el texto, lo que de verdad pasó (pasa con las
        /// cuentas de prueba, que no tienen promociones).</summary>
        private static string Rechazo(MercadoLibreApiException ex) => ex.Estado == 400 && string.IsNullOrWhiteSpace(ex.Mensaje)
            ? "Mercado Libre no habilita las promociones para esta cuenta y no dice por qué (pasa con las cuentas de prueba, que no tienen promociones)."
            : ex.ParaElUsuario;

        /// <summary>
        /// Turns one promotion node into its summary, including a readable benefit text and whether
        /// the type needs a price when a listing is added.
        /// </summary>
        private static MercadoLibrePromocionDTO Promocion(JsonNode nodo)
        {
            // A missing type becomes an empty string, which no set contains, so DefinePrecio is
            // false and the label is empty.
            var tipo = MercadoLibreApp.Texto(nodo["type"]) ?? string.Empty;
            var beneficios = nodo["benefits"];
            var porMl = MercadoLibreApp.Numero(beneficios?["meli_percent"]);
            var porVendedor = MercadoLibreApp.Numero(beneficios?["seller_percent"]);
            // VOLUME with buy_quantity 3 gives "3x2" when pay_quantity is 2, and "Llevando 3 o
            // más" without it. Otherwise, if either percentage exists, the two are added: Mercado
            // Libre 10 and seller 15 gives "−25 %". With neither, there is no benefit text; a
            // VOLUME promotion without buy_quantity also falls through to the percentages.
            string? beneficio = tipo == "VOLUME" && MercadoLibreApp.Numero(beneficios?["buy_quantity"]) is decimal compra
                ? MercadoLibreApp.Numero(beneficios?["pay_quantity"]) is decimal paga ? $"{compra:0}x{paga:0}" : $"Llevando {compra:0} o más"
                : (porMl ?? porVendedor) is not null
                    ? $"−{(porMl ?? 0) + (porVendedor ?? 0):0.#} %"
                    : null;

            // Nombre falls back to the type label when the promotion has no name.
            return new MercadoLibrePromocionDTO
            {
                Id = MercadoLibreApp.Texto(nodo["id"]) ?? string.Empty,
                Tipo = tipo,
                TipoTexto = Tipos.GetValueOrDefault(tipo, tipo),
                Nombre = MercadoLibreApp.Texto(nodo["name"]) ?? Tipos.GetValueOrDefault(tipo, tipo),
                Estado = MercadoLibreApp.Texto(nodo["status"]) ?? string.Empty,
                Desde = Fecha(nodo["start_date"]),
                Hasta = Fecha(nodo["finish_date"]),
                Limite = Fecha(nodo["deadline_date"]),
                PorcentajeMl = porMl,
                PorcentajeVendedor = porVendedor,
                Beneficio = beneficio,
                DefinePrecio = ConPrecio.Contains(tipo),
            };
        }

        /// <summary>Candidatos, sumados y ofertas de una promoción, a partir del mapa
        /// (lo que ya se publica y el precio actual de cada publicación).</summary>
        private async Task<List<MercadoLibrePromocionItemDTO>> ItemsAsync(
            MercadoLibreApi api,
            string v,
            string? alias,
            long vendedor,
            MercadoLibreReglasDTO reglas,
            MercadoLibrePromocionDTO promocion,
            CancellationToken ct)
        {
            // The cache key joins alias and promotion id, so promotions of different accounts
            // never share an entry.
            var clave = alias + "|" + promocion.Id;
            // A fresh entry is returned as it is, with no API call; an expired one is read again
            // and then overwritten.
            if (Leidas.TryGetValue(clave, out var guardado) && guardado.Hasta > DateTime.UtcNow)
            {
                return guardado.Items;
            }

            // Callers only get here after checking the alias, so it is not null.
            var cuenta = _mapa.Leer(alias!, vendedor);
            var filas = new List<(MercadoLibreItemMapa Pieza, MercadoLibrePromocionItemDTO Fila)>();
            // Cursor paging: each page's search_after value asks for the next page, and the first
            // request has none.
            string? cursor = null;
            do
            {
                var nodo = await api.LeerAsync(
                    $"seller-promotions/promotions/{Uri.EscapeDataString(promocion.Id)}/items?promotion_type={Uri.EscapeDataString(promocion.Tipo)}&app_version=v2{v}&limit=50"
                    + (cursor != null ? "&search_after=" + Uri.EscapeDataString(cursor) : string.Empty), ct);

                foreach (var nodoItem in (nodo?["results"] as JsonArray ?? new JsonArray()).OfType<JsonNode>())
                {
                    var id = MercadoLibreApp.Texto(nodoItem["id"]) ?? string.Empty;
                    // Listings not in the local map are skipped, so only mapped listings of this
                    // account become rows and are counted.
                    if (!cuenta.Items.TryGetValue(id, out var pieza))
                    {
                        continue;
                    }

                    var precio = MercadoLibreApp.Numero(nodoItem["price"]);
                    var sugerido = MercadoLibreApp.Numero(nodoItem["suggested_discounted_price"]);
                    var maximo = MercadoLibreApp.Numero(nodoItem["max_discounted_price"]);
                    // The offer id comes from offer_id, or else ref_id. Today's price comes from
                    // original_price, or else the map's current price. The Mercado Libre
                    // percentage comes from the item, or else the promotion's.
                    filas.Add((pieza, new MercadoLibrePromocionItemDTO
                    {
                        Id = id,
                        Estado = MercadoLibreApp.Texto(nodoItem["status"]) ?? string.Empty,
                        OfertaId = MercadoLibreApp.Texto(nodoItem["offer_id"]) ?? MercadoLibreApp.Texto(nodoItem["ref_id"]),
                        PrecioHoy = MercadoLibreApp.Numero(nodoItem["original_price"]) ?? pieza.Precio,
                        Precio = precio is > 0 ? precio : sugerido ?? maximo,
                        Minimo = MercadoLibreApp.Numero(nodoItem["min_discounted_price"]),
                        Maximo = maximo,
                        Sugerido = sugerido,
                        PorcentajeMl = MercadoLibreApp.Numero(nodoItem["meli_percentage"]) ?? promocion.PorcentajeMl,
                    }));
                }

                // Either spelling of the cursor is accepted; no cursor ends the loop. TopeItems is
                // checked only between pages, against kept rows, so a final page can take the list
                // past it.
                cursor = MercadoLibreApp.Texto(nodo?["paging"]?["searchAfter"]) ?? MercadoLibreApp.Texto(nodo?["paging"]?["search_after"]);
            }
            while (cursor != null && filas.Count < TopeItems);

            // The result is cached even when it is empty, so an empty promotion is not asked for
            // again until the entry expires.
            var lista = await CalcularAsync(api, alias, vendedor, reglas, filas, promocion, ct);
            Leidas[clave] = (DateTime.UtcNow + Vigencia, lista);
            return lista;
        }

        /// <summary>Completa cada fila con lo que se cobra, el cargo de Mercado Libre, lo
        /// que queda y, si se conoce el costo del artículo, el margen.</summary>
        private async Task<List<MercadoLibrePromocionItemDTO>> CalcularAsync(
            MercadoLibreApi api,
            string? alias,
            long vendedor,
            MercadoLibreReglasDTO reglas,
            List<(MercadoLibreItemMapa Pieza, MercadoLibrePromocionItemDTO Fila)> filas,
            MercadoLibrePromocionDTO? promocion,
            CancellationToken ct)
        {
            // With no rows there is nothing to compute, and no database context is opened.
            if (filas.Count == 0)
            {
                return new List<MercadoLibrePromocionItemDTO>();
            }

            // One context per call, disposed when the method returns.
            await using var db = _dbFactory.CreateDbContext(alias!);
            // Links listings to article codes; rows without a link keep Codart null and get no
            // cost or margin.
            var vinculos = await MercadoLibreVinculos.ResolverAsync(
                db, _mapa.Leer(alias!, vendedor), ct);
            var codigos = filas
                .Select(f => vinculos.PorItem.GetValueOrDefault(f.Pieza.Id).Codart)
                .OfType<string>().Distinct().ToList();
            // Costs are calculated only for the distinct linked codes, and the calculation is
            // skipped when there are none.
            var publicables = codigos.Count == 0
                ? new Dictionary<string, MercadoLibrePublicable>()
                : await _calculo.CalcularAsync(db, reglas, codigos, ct, true);
            foreach (var (pieza, fila) in filas)
            {
                fila.Titulo = pieza.Titulo;
                fila.Foto = pieza.Foto;
                fila.Codart = vinculos.PorItem.GetValueOrDefault(pieza.Id).Codart;

                // En las co-fondeadas, a lo que cobrás se suma lo que aporta Mercado
                // Libre sobre el precio de hoy; en las demás se cobra el precio.
                if (fila.Precio is > 0 && pieza.Categoria != null && pieza.Tipo != null)
                {
                    // Only when the price is positive and the listing has both a category and a
                    // listing type; otherwise the row gets no money figures. In co-funded types,
                    // Precio 800 with PrecioHoy 1000 and a 10 % Mercado Libre share gives 800 +
                    // 100 = 900 charged; in other types it is Precio.
                    fila.Cobras = promocion?.Tipo is "MARKETPLACE_CAMPAIGN" or "SMART" or "PRICE_MATCHING" or "PRE_NEGOTIATED" or "UNHEALTHY_STOCK"
                        && fila.PorcentajeMl is > 0 && fila.PrecioHoy is > 0
                            ? Math.Round(fila.Precio!.Value + (fila.PrecioHoy!.Value * fila.PorcentajeMl!.Value / 100m), 2)
                            : fila.Precio;
                    // The fee is worked out on Precio, not on the amount charged.
                    fila.Cargo = (await MercadoLibreTarifas.TarifaAsync(api, fila.Precio!.Value, pieza.Categoria, pieza.Tipo, ct)).Cargo;
                    // Net amount: what is charged minus Mercado Libre's fee.
                    fila.TeQueda = fila.Cobras - fila.Cargo;
                    if (fila.Codart != null
                        && publicables.GetValueOrDefault(fila.Codart)?.Desglose is { } desglose
                        && desglose.Costo is > 0)
                    {
                        // Cost is raised by VAT: cost 500 with 21 % gives 605. A net amount of 726
                        // then gives (726 − 605) / 605 × 100 = 20.0 % margin, and Conviene is true
                        // when that reaches the rule's minimum. Rows without a margin sort last
                        // within their group, because decimal.MinValue is used for them.
                        fila.Costo = Math.Round(desglose.Costo.Value * (1 + desglose.Iva / 100m), 2);
                        fila.Margen = Math.Round((fila.TeQueda.Value - fila.Costo.Value) / fila.Costo.Value * 100m, 1);
                        fila.Conviene = fila.Margen >= reglas.MargenMinimo;
                    }
                }
            }

            // Primero las candidatas; dentro de cada grupo, las de más margen.
            return filas
                .Select(f => f.Fila)
                .OrderBy(f => f.Estado != "candidate" ? 1 : 0)
                .ThenByDescending(f => f.Margen ?? decimal.MinValue)
                .ToList();
        }

        /// <summary>Las cuentas de prueba piden la versión de prueba de la API.</summary>
        private static string Version(MercadoLibreConexion conexion) =>
            conexion.Cuenta.Nickname.StartsWith("TESTUSER", StringComparison.OrdinalIgnoreCase) ? "&version=test" : string.Empty;

        /// <summary>
        /// Missing or unreadable text gives null; a parsed value with no offset is taken as UTC and
        /// returned in the server's local time.
        /// </summary>
        private static DateTime? Fecha(JsonNode? nodo) =>
            DateTime.TryParse(MercadoLibreApp.Texto(nodo), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var fecha)
                ? fecha.ToLocalTime()
                : null;

        /// <summary>Marca la respuesta como fallida, con su error.</summary>
        private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            // Returns the same instance, so each caller can fail and return in a single statement.
            dto.Success = false;
            dto.Error = error;
            return dto;
        }
    }
}
