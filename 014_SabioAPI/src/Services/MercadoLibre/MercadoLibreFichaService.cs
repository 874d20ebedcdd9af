/*
 * Builds a detail view of one Mercado Libre listing from live API data (item, description,
 * category path, attributes, quality, moderation, catalog competition, shipping) combined with the
 * tenant's local link, pricing rules and recent sales. It also simulates fees for a price or a
 * desired net amount, prepares local articles for publishing, publishes or only validates them in
 * bulk, and writes edits back to the listing and its local link. Every public method resolves the
 * tenant alias from the current user, opens an API client through the connections helper, and
 * turns connection, HTTP, cancellation and API errors into a failed DTO through Fallar instead of
 * throwing. Two static dictionaries, shared by all instances and requests, cache category paths
 * and uploaded picture ids. GuardarFichaAsync ends by calling FichaAsync, so a save answers with
 * the freshly reloaded view.
 */
namespace SabioAPI.Services.MercadoLibre
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net.Http;
    using System.Text.Json.Nodes;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.EntityFrameworkCore;

    using QuataTia.DTOs;
    using QuataTia.DTOs.DTOModels;
    using QuataTia.DTOs.MercadoLibre;
    using SabioDbContext;

    using SabioAPI.Extensions;
    using SabioAPI.Services;

    /// <summary>El detalle de una publicación, tal como la ve Mercado Libre y no la articulosml local.</summary>
    public sealed partial class MercadoLibreFichaService : ServiceErrorBase, IMercadoLibreFichaService
    {
        /// <summary>
        /// Caps how many images SubirFotosAsync reads from the database for one article, taking
        /// them by Orden and then Numero. Images past the tenth are never converted or uploaded.
        /// </summary>
        private const int TopeFotos = 10;

        /// <summary>
        /// Argentine Spanish culture that Titulo uses for lowercasing and title-casing, so accented
        /// letters follow that culture's casing rules rather than the server's current culture.
        /// </summary>
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        /// <summary>Los tipos de publicación que se ofrecen: el id en Mercado Libre y el nombre que se muestra.</summary>
        private static readonly (string Tipo, string Nombre)[] Tipos = new[]
        {
            ("gold_special", "Clásica"),
            ("gold_pro", "Premium"),
        };

        /// <summary>Las rutas (de la categoría hasta la raíz) ya consultadas: cambian tan poco como las categorías.</summary>
        private static readonly ConcurrentDictionary<string, List<string>> Rutas = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Las imágenes ya subidas, por código: (hasta cuándo valen, los ids).</summary>
        private static readonly ConcurrentDictionary<string, (DateTime Vence, List<string> Ids)> FotosSubidas = new();

        /// <summary>
        /// Read only by Alias and Usuario. PublicarAsync captures both values before it may start a
        /// background task, so PublicarTodosAsync never touches the request context.
        /// </summary>
        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Creates a DbContext for a given tenant alias. Each method opens its own context with
        /// await using, so no context outlives a single call.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly MercadoLibreConexiones _conexiones;
        /// <summary>
        /// Local snapshot of listings per alias and seller. FichaAsync writes the freshly read item
        /// here before it reads the snapshot back to resolve links.
        /// </summary>
        private readonly MercadoLibreMapa _mapa;
        private readonly MercadoLibreCalculo _calculo;
        /// <summary>
        /// Job progress and activity log. PublicarAsync and PublicarTodosAsync drive the job with
        /// EmpezarTrabajo, AvanzarTrabajo and TerminarTrabajo, and FichaAsync reads the history
        /// back.
        /// </summary>
        private readonly MercadoLibreActividad _actividad;
        private readonly MercadoLibreSalida _salida;
        private readonly MercadoLibrePublicador _publicador;
        /// <summary>
        /// Sales source that EnvioAsync reads to estimate how many days of Full stock remain.
        /// </summary>
        private readonly MercadoLibreVentasMapa _ventas;

        /// <summary>
        /// Dependencies arrive through injection and are only stored; the constructor does no I/O.
        /// </summary>
        public MercadoLibreFichaService(
            Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            MercadoLibreConexiones conexiones,
            MercadoLibreMapa mapa,
            MercadoLibreCalculo calculo,
            MercadoLibreActividad actividad,
            MercadoLibreSalida salida,
            MercadoLibrePublicador publicador,
            MercadoLibreVentasMapa ventas)
        {
            _httpContextAccessor = httpContextAccessor;
            _dbFactory = dbFactory;
            _conexiones = conexiones;
            _mapa = mapa;
            _calculo = calculo;
            _actividad = actividad;
            _salida = salida;
            _publicador = publicador;
            _ventas = ventas;
        }

        /// <summary>
        /// Trimmed and lowercased, so claim casing never changes the cache keys (FotosSubidas), the
        /// DbContext or the API connection chosen for a tenant. Null when there is no HttpContext
        /// or the alias claim yields null; every public method then answers Unauthorized.
        /// </summary>
        private string? Alias() => _httpContextAccessor.HttpContext?.User.GetAlias()?.Trim().ToLowerInvariant();

        /// <summary>
        /// Used only as the author name in the publishing activity log; PublicarTodosAsync writes
        /// "Un usuario" when it is null.
        /// </summary>
        private string? Usuario() => _httpContextAccessor.HttpContext?.User.GetUser();

        /// <summary>
        /// Builds the full listing view: the item, its local links and rule-based values, condition
        /// and warranty, available listing types, shipping, quality, moderation, competition,
        /// pictures, description, category path, attributes, price breakdown, surcharges and recent
        /// history. Later sections depend on values set by earlier ones, such as
        /// Publicacion.Codart, Estado and SubEstados.
        /// </summary>
        public async Task<MercadoLibreFichaDTO> FichaAsync(string id, CancellationToken ct = default)
        {
            var dto = new MercadoLibreFichaDTO();
            var alias = Alias();
            // No tenant means no connection and no database to use, so it fails before any API or
            // database call.
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            try
            {
                var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
                // The id is escaped so it is always sent as a single path segment. A null answer
                // is reported as the listing not existing.
                var nodo = await api.LeerAsync("items/" + Uri.EscapeDataString(id), ct);
                if (nodo is null)
                {
                    return Fallar(dto, ServiceErrorBase.CreateNotFoundError("La publicación no está en Mercado Libre."));
                }

                // The item is stored in the local snapshot first, so the snapshot read a few lines
                // below already includes this listing's current data when links are resolved.
                var item = MercadoLibreMapa.DesdeItem(nodo);
                _mapa.Guardar(alias, conexion.VendedorId, item);

                // Los códigos vinculados a la publicación y lo que se les calcula con las reglas.
                var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
                // The context stays open until the end of the try block, because the shipping
                // section and the surcharge lookup still use it after the link lookups.
                await using var db = _dbFactory.CreateDbContext(alias);
                var guardada = _mapa.Leer(alias, conexion.VendedorId);
                var vinculos = await MercadoLibreVinculos.ResolverAsync(db, guardada, ct);
                // Collects every local article code that has at least one link whose ItemId equals
                // this id. When the listing is not linked the list is empty, and the rule
                // computation and description lookups then have no codes to work on.
                var codigos = vinculos.PorCodart.Where(x => x.Value.Any(d => d.ItemId == id)).Select(x => x.Key).ToList();
                // Returns the computed values keyed by article code. Below, the Desglose for the
                // main code is read from this dictionary with GetValueOrDefault, so a code without
                // a result yields null.
                var publicables = await _calculo.CalcularAsync(db, reglas, codigos, ct, true);
                var descripciones = await MercadoLibrePublicacionesService.DescripcionesAsync(db, codigos, ct);

                // Publicacion merges the live item with the links, computed values, descriptions
                // and rules. Its Codart, Estado and SubEstados decide which of the later sections
                // get filled.
                dto.Publicacion = MercadoLibrePublicacionesService.Publicacion(item, vinculos, publicables, descripciones, reglas);

                dto.Condicion = MercadoLibreApp.Texto(nodo["condition"]);
                dto.Garantia = MercadoLibreApp.Texto(nodo["warranty"]);
                // Warranty type and time come from the sale_terms array by id; a missing array or
                // term leaves them null.
                var terminos = nodo["sale_terms"] as JsonArray;
                dto.GarantiaTipo = Termino(terminos, "WARRANTY_TYPE");
                dto.GarantiaTiempo = Termino(terminos, "WARRANTY_TIME");
                // Condition can be changed only while no unit has been sold; a missing
                // sold_quantity counts as zero.
                dto.CondicionEditable = (MercadoLibreApp.Numero(nodo["sold_quantity"]) ?? 0) == 0;
                dto.TiposDisponibles = await TiposDisponiblesAsync(api, id, ct);

                // Shipping gets the open context, the rules and the raw node because it mixes API
                // fields with the ERP weight, the sales deposit name and recent sales.
                dto.Envio = await EnvioAsync(db, alias, reglas, nodo, item, dto.Publicacion.Codart, ct);
                dto.Calidad = await CalidadAsync(api, id, ct);
                // Moderation reasons are fetched only for listings under review or with a
                // waiting_for_patch, held or warning sub-status. Other listings skip that extra
                // call and keep Moderacion unset.
                if (dto.Publicacion.Estado == "under_review" ||
                    dto.Publicacion.SubEstados.Any(x => x is "waiting_for_patch" or "held" or "warning"))
                {
                    dto.Moderacion = await ModeracionAsync(api, id, ct);
                }

                // Price-to-win data exists only for catalog listings, so the call is made only
                // when item.Catalogo is true.
                if (item.Catalogo)
                {
                    dto.Competencia = await CompetenciaAsync(api, id, ct);
                }

                // Each picture prefers secure_url and falls back to url; a picture with neither is
                // dropped, and a missing pictures array gives an empty list rather than null.
                dto.Fotos = (nodo["pictures"] as JsonArray)
                    ?.Select(p => MercadoLibreApp.Texto(p?["secure_url"]) ?? MercadoLibreApp.Texto(p?["url"]))
                    .OfType<string>().ToList() ?? new List<string>();
                // The title is editable only for listings that are not user products and have no
                // sales.
                dto.TituloEditable = !item.UserProduct && item.Vendidas == 0;

                // The description comes from its own endpoint; a missing description or plain_text
                // leaves Descripcion null.
                var texto = await api.LeerAsync("items/" + Uri.EscapeDataString(id) + "/description", ct);
                dto.Descripcion = MercadoLibreApp.Texto(texto?["plain_text"]);

                if (item.Categoria is not null)
                {
                    var categoria = await api.LeerAsync("categories/" + Uri.EscapeDataString(item.Categoria), ct);
                    // Joins the category names from the root down with " › ". An unreadable
                    // category or a missing path yields an empty string. This request reads the
                    // category directly and does not go through the Rutas cache.
                    dto.RutaCategoria = string.Join(
                        " › ",
                        (categoria?["path_from_root"] as JsonArray)?.Select(c => MercadoLibreApp.Texto(c?["name"])).OfType<string>()
                            ?? Array.Empty<string>());

                    // Passes the item's own attributes, so each category attribute comes back with
                    // the value the listing already carries.
                    dto.Atributos = await AtributosAsync(api, item.Categoria, nodo["attributes"], ct);
                }

                // El desglose y los recargos, solo para publicaciones sin variantes.
                if (dto.Publicacion.Codart is { } codart && item.Variantes.Count == 0)
                {
                    // Breakdown and surcharges only apply to a single-code listing without
                    // variants; for variant listings these fields stay unset.
                    dto.Desglose = publicables.GetValueOrDefault(codart)?.Desglose;

                    // Reads the article's link row without tracking, since it is only displayed
                    // here; GuardarFichaAsync is where it gets changed.
                    var articulo = await db.Articulos_Meli.AsNoTracking().FirstOrDefaultAsync(m => m.Codart == codart, ct);
                    if (articulo is not null)
                    {
                        // A stored surcharge of 0 is shown the same as none (null), which matches
                        // GuardarFichaAsync storing null when 0 is saved.
                        dto.RecargoPropio = articulo.Poruti is not (null or 0) ? articulo.Poruti : null;
                        dto.Recargos = new List<decimal?>
                        {
                            articulo.Poruti1, articulo.Poruti2, articulo.Poruti3, articulo.Poruti4, articulo.Poruti5,
                        };
                        // A null Sync_Stop column is reported as false, that is, synchronization
                        // is on.
                        dto.SinSincronizar = articulo.Sync_Stop ?? false;
                    }
                }

                // Keeps history entries whose Recurso contains the id ignoring case, or whose Que
                // contains it with the default ordinal, case-sensitive comparison.
                dto.Historial = _actividad.Historial(alias, e => (e.Recurso?.Contains(id, StringComparison.OrdinalIgnoreCase) ?? false) || e.Que.Contains(id), 90, 200);

                return dto;
            }
            catch (MercadoLibreSinConexionException ex)
            {
                // The connection exception's own message goes to the user unchanged, as a
                // parameter error.
                return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                // Transport failures, timeouts or cancellations and API errors all become one
                // retry message. Any other exception type is not caught here and propagates to the
                // caller.
                return Fallar(
                    dto,
                    ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>Los atributos que acepta la categoría: no los modificables ni los de variantes, con lo ya cargado,
        /// obligatorios primero.</summary>
        private static async Task<List<MercadoLibreAtributoDTO>> AtributosAsync(
            MercadoLibreApi api,
            string categoria,
            JsonNode? cargados,
            CancellationToken ct)
        {
            var resultado = new List<MercadoLibreAtributoDTO>();
            // A null or non-array answer is treated as an empty list, so an unknown category
            // yields no attributes instead of failing.
            var atributos = await api.LeerAsync("categories/" + Uri.EscapeDataString(categoria) + "/attributes", ct)
                    as JsonArray ?? new JsonArray();

            foreach (var a in atributos)
            {
                if (a is null)
                {
                    continue;
                }

                var tags = a["tags"] as JsonObject;
                // A tag counts only when it is present and is a JSON boolean true. A missing tags
                // object, a missing tag or a non-boolean value all count as false.
                bool Bandera(string t) => tags?[t] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
                // Hidden, read-only and fixed attributes cannot be set by the seller, so they are
                // never offered.
                if (Bandera("hidden") || Bandera("read_only") || Bandera("fixed"))
                {
                    continue;
                }

                // An attribute without an id gets an empty string, so the prefix check and the DTO
                // still work.
                var id = MercadoLibreApp.Texto(a["id"]) ?? string.Empty;
                // Package dimensions are read by EnvioAsync and written by GuardarFichaAsync as
                // separate fields, so the generic attribute list leaves them out.
                if (id.StartsWith("SELLER_PACKAGE_", StringComparison.Ordinal))
                {
                    continue; // se cargan como dimensiones del embalaje
                }

                // Required means required or catalog_required. Recommended means relevance equal
                // to 1, and a missing relevance defaults to 2, which is not recommended. Options
                // are cut to the first 300; options missing an id or name get empty strings.
                resultado.Add(new MercadoLibreAtributoDTO
                {
                    Id = id,
                    Nombre = MercadoLibreApp.Texto(a["name"]) ?? id,
                    Valor = MercadoLibreMapa.Atributo(cargados, id),
                    Obligatorio = Bandera("required") || Bandera("catalog_required"),
                    Recomendado = (MercadoLibreApp.Numero(a["relevance"]) ?? 2) == 1,
                    DeVariante = Bandera("allow_variations") || Bandera("variation_attribute"),
                    Tipo = MercadoLibreApp.Texto(a["value_type"]),
                    Valores = (a["values"] as JsonArray)?.Take(300).Select(v => new MercadoLibreOpcionDTO
                    {
                        Clave = MercadoLibreApp.Texto(v?["id"]) ?? string.Empty,
                        Texto = MercadoLibreApp.Texto(v?["name"]) ?? string.Empty,
                    }).ToList() ?? new(),
                    Unidades = (a["allowed_units"] as JsonArray)?.Select(u => MercadoLibreApp.Texto(u?["id"]))
                        .OfType<string>().ToList() ?? new(),
                });
            }

            // Sorts required first, then recommended, then by name. For example, required Marca,
            // recommended Color and plain Alto come out as Marca, Color, Alto.
            return resultado
                .OrderByDescending(a => a.Obligatorio).ThenByDescending(a => a.Recomendado)
                .ThenBy(a => a.Nombre).ToList();
        }
        /// <summary>
        /// Simulates both listing types for one category, either forward (price to net amount),
        /// backward (desired net amount to suggested price), or both when both amounts are given.
        /// </summary>
        public async Task<MercadoLibreSimulacionDTO> SimularAsync(
            string? categoria,
            decimal? precio,
            decimal envio,
            decimal? recibir,
            CancellationToken ct = default)
        {
            // Shipping cost is clamped to zero or more before any arithmetic, and a missing price
            // is shown as 0.
            var dto = new MercadoLibreSimulacionDTO { Precio = precio ?? 0, Envio = Math.Max(0, envio), Recibir = recibir };
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // A category is required, plus at least one positive amount; without one there is
            // nothing to compute from.
            if (string.IsNullOrWhiteSpace(categoria) || ((precio is null or <= 0) && (recibir is null or <= 0)))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Poné un precio o lo que querés recibir."));
            }

            try
            {
                // Only the API client is needed here; fee lookups do not depend on the seller id.
                var (api, _) = await _conexiones.ApiAsync(alias, ct);
                // The rules are read only for their rounding settings, which the suggested price
                // uses.
                var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));

                // One result per known type (Clásica and Premium), each with its own fee lookups,
                // because fees differ by listing type.
                foreach (var (tipo, nombre) in Tipos)
                {
                    var simulado = new MercadoLibreSimuladoDTO { Tipo = tipo, Nombre = nombre };

                    // Forward: the fee at the given price. Example: price 10000, fee 1500 and
                    // shipping 800 leave Recibis = 7700.
                    if (precio is > 0)
                    {
                        (simulado.Cargo, simulado.Porcentaje, simulado.CostoFijo, simulado.PorcentajeMl, simulado.PorcentajeCuotas) =
                            await TarifaAsync(api, precio.Value, categoria, tipo, ct);
                        simulado.Recibis = precio.Value - simulado.Cargo - dto.Envio;
                    }

                    // Backward: finds the price whose net amount after fee and shipping is about
                    // the requested amount.
                    if (recibir is > 0)
                    {
                        decimal? porcentaje; decimal fijo;
                        // When a price was also given, its fee rates are reused as the first guess
                        // and the reference-price lookup is skipped.
                        if (precio is > 0)
                        {
                            porcentaje = simulado.Porcentaje;
                            fijo = simulado.CostoFijo;
                        }
                        else
                        {
                            // El cargo depende del rango en el que cae el precio: se prueba con uno de referencia, se calcula
                            // el precio que daría ese cargo y se vuelve a probar hasta que el rango coincida.
                            (_, porcentaje, fijo, _, _) = await TarifaAsync(api, recibir.Value * 1.2M, categoria, tipo, ct);
                        }

                        // The first estimate uses the guessed rates. Because the fee rate depends
                        // on the price range, the estimate is then refined below.
                        var estimado = Estimar(recibir.Value, dto.Envio, porcentaje, fijo);
                        // Runs at most three refinements. Each one re-reads the fee at the current
                        // estimate and stops once the new estimate is within 0.50 of the previous
                        // one. Without convergence, the third estimate is used as it stands.
                        for (var intento = 0; intento < 3; intento++)
                        {
                            (_, porcentaje, fijo, _, _) = await TarifaAsync(api, estimado, categoria, tipo, ct);
                            var otro = Estimar(recibir.Value, dto.Envio, porcentaje, fijo);
                            if (Math.Abs(otro - estimado) < 0.5M)
                            {
                                break;
                            }

                            estimado = otro;
                        }

                        // The estimate is rounded by the tenant's rules (Redondeo, TerminaEn), and
                        // the fee is read again at the rounded price, so the shown fee and net
                        // amount match the price actually suggested.
                        var sugerido = MercadoLibreCalculo.Redondear(estimado, reglas.Redondeo, reglas.TerminaEn);
                        (var cargoSugerido, _, _, _, _) = await TarifaAsync(api, sugerido, categoria, tipo, ct);
                        simulado.PrecioSugerido = sugerido;
                        simulado.CargoSugerido = cargoSugerido;
                        // Because of rounding, this net amount can be slightly above or below the
                        // requested one.
                        simulado.RecibisSugerido = sugerido - cargoSugerido - dto.Envio;
                    }

                    dto.Tipos.Add(simulado);
                }

                return dto;
            }
            catch (MercadoLibreSinConexionException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                // Transport, cancellation and API errors end the whole simulation; partial results
                // for the first type are not returned as a success.
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no informó las tarifas. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Solves price − price·p/100 − fixed − shipping = net, which gives price = (net + shipping
        /// + fixed) / (1 − p/100). The percent is clamped to 0–90, so the divisor is at least 0.1,
        /// and null counts as 0. Example: net 8000, shipping 800, fixed 500, p 13 gives 9300 / 0.87
        /// = 10689.66.
        /// </summary>
        private static decimal Estimar(decimal recibir, decimal envio, decimal? porcentaje, decimal fijo) =>
            Math.Round((recibir + envio + fijo) / (1 - (Math.Clamp(porcentaje ?? 0, 0, 90) / 100)), 2);

        /// <summary>
        /// Flattens the tariff into a tuple, so callers can deconstruct only the parts they need
        /// and discard the rest with underscores.
        /// </summary>
        private static async Task<(decimal Cargo, decimal? Porcentaje, decimal Fijo, decimal? PorcentajeMl, decimal? PorcentajeCuotas)> TarifaAsync(
            MercadoLibreApi api,
            decimal precio,
            string categoria,
            string tipo,
            CancellationToken ct)
        {
            var tarifa = await MercadoLibreTarifas.TarifaAsync(api, precio, categoria, tipo, ct);
            return (tarifa.Cargo, tarifa.Porcentaje, tarifa.Fijo, tarifa.Ml, tarifa.Cuotas);
        }

        /// <summary>El envío de la publicación: modo, logística, embalaje, días de despacho, peso cargado en el artículo,
        /// depósito de las reglas y, en Full, para cuántos días alcanza el stock según las ventas de los últimos 30.</summary>
        private async Task<MercadoLibreEnvioFichaDTO> EnvioAsync(
            global::SabioDbContext.SabioDbContext db,
            string alias,
            MercadoLibreReglasDTO reglas,
            JsonNode nodo,
            MercadoLibreItemMapa item,
            string? codart,
            CancellationToken ct)
        {
            // Shipping and attributes may be missing from the node; every read below uses
            // null-conditional access and falls back to null or false.
            var envio = nodo["shipping"];
            var atributos = nodo["attributes"];
            // The boolean flags count only a JSON true. Flex is detected by the self_service_in
            // shipping tag. Package sizes go through Medida, which converts them to cm and g.
            var dto = new MercadoLibreEnvioFichaDTO
            {
                Modo = MercadoLibreApp.Texto(envio?["mode"]),
                Logistica = MercadoLibreApp.Texto(envio?["logistic_type"]),
                EnvioGratis = Verdadero(envio?["free_shipping"]),
                RetiroEnPersona = Verdadero(envio?["local_pick_up"]),
                Flex = (envio?["tags"] as JsonArray)?.Any(t => MercadoLibreApp.Texto(t) == "self_service_in") ?? false,
                Paquete = new MercadoLibrePaqueteDTO
                {
                    Alto = Medida(MercadoLibreMapa.Atributo(atributos, "SELLER_PACKAGE_HEIGHT"), "cm"),
                    Ancho = Medida(MercadoLibreMapa.Atributo(atributos, "SELLER_PACKAGE_WIDTH"), "cm"),
                    Largo = Medida(MercadoLibreMapa.Atributo(atributos, "SELLER_PACKAGE_LENGTH"), "cm"),
                    Peso = Medida(MercadoLibreMapa.Atributo(atributos, "SELLER_PACKAGE_WEIGHT"), "g"),
                },
            };

            // Days to dispatch take only the leading digits of MANUFACTURING_TIME. For example, "5
            // días" gives 5, while a value that starts with a non-digit leaves an empty string
            // that fails to parse, giving null.
            var dias = Termino(nodo["sale_terms"] as JsonArray, "MANUFACTURING_TIME");
            dto.DiasDespacho = dias is not null && int.TryParse(new string(dias.TakeWhile(char.IsDigit).ToArray()), out var numeroDias)
                ? numeroDias
                : null;

            // The ERP weight is comparable only for a single-code listing without variants.
            if (codart is not null && item.Variantes.Count == 0)
            {
                // El peso del artículo está en kilos; el del embalaje, en gramos.
                var peso = await db.Articulos.AsNoTracking()
                    .Where(a => a.Codigo == codart).Select(a => a.Peso).FirstOrDefaultAsync(ct);
                // Converts kilos to grams to match the package weight: 1.25 becomes 1250, and a
                // zero or missing weight becomes null.
                dto.PesoErp = peso is > 0 ? peso * 1000 : null;
            }

            // The deposit name comes only when the rules name a sales deposit; a number with no
            // matching row also gives null.
            dto.Deposito = reglas.DepositoVentas is { } numero
                ? await db.Depositos.AsNoTracking().Where(x => x.Numero == numero).Select(x => x.Nombre).FirstOrDefaultAsync(ct)
                : null;

            // Stock coverage is computed only for listings stored by Mercado Libre (fulfillment
            // logistics).
            if (dto.Logistica == "fulfillment")
            {
                // Counts sales from the last 30 days by local clock, leaving out cancelled orders,
                // and keeps only the lines for this item.
                var desde = DateTime.Now.AddDays(-30);
                var renglones = _ventas.Todas(alias)
                    .Where(v => v.Fecha >= desde && v.Estado != "cancelled")
                    .SelectMany(v => v.Renglones)
                    .Where(r => r.ItemId == item.Id)
                    .ToList();

                // With variants, there is one row per variant, named by its combination or else
                // its id. Rows are sorted by days of coverage, and rows without sales (null) go
                // last. Without variants, there is one row for the whole listing.
                dto.Full = item.Variantes.Count != 0
                    ? item.Variantes
                        .Select(v => Full(
                            string.IsNullOrEmpty(v.Combinacion) ? v.Id.ToString(CultureInfo.InvariantCulture) : v.Combinacion,
                            v.Stock,
                            renglones.Where(r => r.VarianteId == v.Id).Sum(r => r.Cantidad)))
                        .OrderBy(f => f.AlcanzaDias ?? int.MaxValue)
                        .ToList()
                    : new List<MercadoLibreFullDTO> { Full("La publicación", item.Stock, renglones.Sum(r => r.Cantidad)) };
            }

            return dto;

            // Same rule as Bandera in AtributosAsync: only a JSON boolean true counts.
            static bool Verdadero(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

            // Days of coverage = floor(stock ÷ daily sales), with daily sales taken as sales over
            // 30 days. Example: stock 45 and 60 sold gives 2 per day, 22.5, so 22. No sales gives
            // null, which avoids a division by zero.
            static MercadoLibreFullDTO Full(string nombre, int stock, decimal vendidas) => new()
            {
                Nombre = nombre,
                Stock = stock,
                Vendidas = vendidas,
                AlcanzaDias = vendidas > 0 ? (int)Math.Floor(stock / (vendidas / 30)) : null,
            };
        }

        /// <summary>Los motivos de la última moderación y qué hacer con cada uno.</summary>
        private static async Task<List<MercadoLibreOpcionDTO>> ModeracionAsync(MercadoLibreApi api, string id, CancellationToken ct)
        {
            // Only API errors are swallowed, to an empty list, so the listing view still loads.
            // Transport errors reach FichaAsync's handler.
            try
            {
                var moderaciones = await api.LeerAsync("moderations/last_moderation/" + Uri.EscapeDataString(id) + "-ITM", ct)
                    as JsonArray ?? new JsonArray();
                // Each moderation becomes its name, its first REASON wording and its first REMEDY
                // wording. Entries with neither a reason nor a remedy are filtered out.
                return moderaciones.OfType<JsonNode>()
                    .Select(m =>
                    {
                        // A moderation without a wordings array yields no reason or remedy and is
                        // therefore dropped.
                        var textos = (m["wordings"] as JsonArray)?.OfType<JsonNode>().ToList() ?? new List<JsonNode>();

                        // Las frases vienen pegadas: se separan donde una minúscula va seguida de una palabra que empieza en mayúscula.
                        string? Leyenda(string tipo) => textos
                            .Where(w => MercadoLibreApp.Texto(w["type"]) == tipo)
                            .Select(w => MercadoLibreApp.Texto(w["value"]))
                            .Select(v => v is null ? null : Regex.Replace(v, "(?<=\\p{Ll})(?=\\p{Lu}\\p{Ll})", ". "))
                            .FirstOrDefault();

                        // Texto falls back to an empty string so the length filter below can run
                        // on it; Detalle stays null when no remedy exists.
                        return new MercadoLibreOpcionDTO
                        {
                            Clave = MercadoLibreApp.Texto(m["name"]) ?? string.Empty,
                            Texto = Leyenda("REASON") ?? string.Empty,
                            Detalle = Leyenda("REMEDY"),
                        };
                    })
                    .Where(m => m.Texto.Length > 0 || m.Detalle is not null)
                    .ToList();
            }
            catch (MercadoLibreApiException)
            {
                return new List<MercadoLibreOpcionDTO>();
            }
        }

        /// <summary>El puntaje de calidad de la publicación y lo que queda pendiente para mejorarlo.</summary>
        private static async Task<MercadoLibreCalidadDTO?> CalidadAsync(MercadoLibreApi api, string id, CancellationToken ct)
        {
            // An API error or an empty answer gives null, which leaves the quality section out of
            // the view.
            try
            {
                var nodo = await api.LeerAsync("item/" + Uri.EscapeDataString(id) + "/performance", ct);
                if (nodo is null)
                {
                    return null;
                }

                // The score is rounded to a whole number, and a missing score shows as 0. A
                // level_wording label is preferred over the raw level, and an empty string is used
                // when both are missing.
                var calidad = new MercadoLibreCalidadDTO
                {
                    Puntaje = (int)Math.Round(MercadoLibreApp.Numero(nodo["score"]) ?? 0),
                    Nivel = MercadoLibreApp.Texto(nodo["level_wording"]) ?? MercadoLibreApp.Texto(nodo["level"]) ?? string.Empty,
                };

                var grupos = nodo["buckets"] as JsonArray ?? new JsonArray();
                // Flattens buckets into their variables. Buckets or variables without arrays
                // contribute nothing instead of failing.
                foreach (var variable in grupos.SelectMany(b => b?["variables"] as JsonArray ?? new JsonArray()))
                {
                    var reglas = variable?["rules"] as JsonArray ?? new JsonArray();
                    // Only rules with status PENDING are listed, since they are what is still left
                    // to do to raise the score.
                    foreach (var regla in reglas.Where(x => MercadoLibreApp.Texto(x?["status"]) == "PENDING"))
                    {
                        // The label defaults to "Ver". The title comes from the rule, then from
                        // the variable, then an empty string, and the link is kept as the detail.
                        calidad.Pendientes.Add(new MercadoLibreOpcionDTO
                        {
                            Clave = MercadoLibreApp.Texto(regla?["wordings"]?["label"]) ?? "Ver",
                            Texto = MercadoLibreApp.Texto(regla?["wordings"]?["title"])
                                ?? MercadoLibreApp.Texto(variable?["title"]) ?? string.Empty,
                            Detalle = MercadoLibreApp.Texto(regla?["wordings"]?["link"]),
                        });
                    }
                }

                return calidad;
            }
            catch (MercadoLibreApiException)
            {
                return null;
            }
        }

        /// <summary>Cómo compite la publicación en el catálogo: el precio para ganar, el de la que gana y los motivos.</summary>
        private static async Task<MercadoLibreCompetenciaDTO?> CompetenciaAsync(MercadoLibreApi api, string id, CancellationToken ct)
        {
            // Same pattern as CalidadAsync: API errors or an empty answer give null and hide the
            // section.
            try
            {
                var nodo = await api.LeerAsync("items/" + Uri.EscapeDataString(id) + "/price_to_win?version=v2", ct);
                if (nodo is null)
                {
                    return null;
                }

                // Both prices may be null when Mercado Libre leaves them out; only the status
                // falls back to an empty string.
                var competencia = new MercadoLibreCompetenciaDTO
                {
                    Estado = MercadoLibreApp.Texto(nodo["status"]) ?? string.Empty,
                    PrecioParaGanar = MercadoLibreApp.Numero(nodo["price_to_win"]),
                    PrecioGanador = MercadoLibreApp.Numero(nodo["winner"]?["price"]),
                };

                // Known reason codes are translated into user-facing Spanish sentences; any other
                // code is passed through unchanged, so new codes still show up.
                competencia.Motivos = (nodo["reason"] as JsonArray ?? new JsonArray())
                    .Select(n => MercadoLibreApp.Texto(n))
                    .OfType<string>()
                    .Select(m => m switch
                    {
                        "non_trusted_seller" => "Mercado Libre marcó la cuenta como no confiable.",
                        "reputation_below_threshold" => "La reputación no alcanza para ganar.",
                        "item_reputation_below_threshold" => "La publicación no tiene la reputación que pide para ganar.",
                        "winner_has_better_reputation" => "La que gana tiene mejor reputación.",
                        "manufacturing_time" => "Tiene días para despachar y la que gana tiene stock inmediato.",
                        "temporarily_winning_manufacturing_time" or "temporarily_competing_manufacturing_time"
                            => "Compite por ahora a pesar de los días para despachar.",
                        "temporarily_winning_best_reputation_available" or "temporarily_competing_best_reputation_available"
                            => "Compite por ahora con la mejor reputación disponible.",
                        "item_paused" => "Está pausada.",
                        "item_not_opted_in" => "No entró a competir en el catálogo.",
                        "shipping_mode" => "La forma de envío es inferior a la de la que gana.",
                        "newbie_program_seller" => "Llegó al límite de ventas del programa de despegue.",
                        _ => m,
                    })
                    .ToList();

                // Lists only boosts whose status is opportunity, by their description, as things
                // the seller could still do.
                competencia.Oportunidades = (nodo["boosts"] as JsonArray ?? new JsonArray())
                    .Where(b => MercadoLibreApp.Texto(b?["status"]) == "opportunity")
                    .Select(b => MercadoLibreApp.Texto(b?["description"]))
                    .OfType<string>()
                    .ToList();

                return competencia;
            }
            catch (MercadoLibreApiException)
            {
                return null;
            }
        }

        /// <summary>Un valor con unidad («10 mm», «1,5 kg») llevado a la unidad pedida (cm o g).</summary>
        private static decimal? Medida(string? valor, string unidad)
        {
            // An empty or blank value gives null, so the package field shows as not loaded.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            // Splits at the first space into number and unit, so "1,5 kg" gives ["1,5", "kg"].
            // Extra spaces before the unit are removed by RemoveEmptyEntries.
            var partes = valor.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // A decimal comma becomes a dot before parsing with the invariant culture, so "1,5" is
            // read as 1.5. Text that is not a number gives null.
            if (!decimal.TryParse(partes[0].Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var numero))
            {
                return null;
            }

            // A value without a unit is taken to already be in the requested unit.
            var dada = partes.Length > 1 ? partes[1].Trim().ToLowerInvariant() : unidad;
            // Converts only mm→cm (×0.1), m→cm (×100) and kg→g (×1000). Any other pair, including
            // matching units, keeps the number as is. Example: "25 mm" gives 2.5 cm and "1,5 kg"
            // gives 1500 g.
            var factor = (dada, unidad) switch
            {
                ("mm", "cm") => 0.1M,
                ("m", "cm") => 100M,
                ("kg", "g") => 1000M,
                _ => 1M,
            };

            return Math.Round(numero * factor, 2);
        }

        /// <summary>
        /// Changes one listing's price right away through the publisher; a non-null error string
        /// from it means Mercado Libre refused the change.
        /// </summary>
        public async Task<MercadoLibreMensajeDTO> ConfirmarPrecioAsync(string id, decimal precio, CancellationToken ct = default)
        {
            var dto = new MercadoLibreMensajeDTO();
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // A zero or negative price is rejected before any connection is opened.
            if (precio <= 0)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("El precio tiene que ser mayor a cero."));
            }

            try
            {
                var error = await _publicador.MandarPrecioAsync(alias, id, precio, ct, true);
                if (error is not null)
                {
                    return Fallar(dto, ServiceErrorBase.CreateParameterError(error));
                }
            }
            catch (MercadoLibreSinConexionException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                return Fallar(
                    dto,
                    ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }

            // The confirmation message is only built after the publisher returned no error and no
            // exception was thrown.
            dto.Mensaje = "Listo: la publicación quedó en " + MercadoLibreDescriptor.Pesos(precio) + ".";
            return dto;
        }

        /// <summary>Arma, para cada artículo elegido, lo que hace falta para publicarlo: título, precio y stock según las
        /// reglas, fotos, categorías sugeridas y atributos.</summary>
        public async Task<MercadoLibrePrepararDTO> PrepararAsync(List<string> codigos, CancellationToken ct = default)
        {
            var dto = new MercadoLibrePrepararDTO();
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // An empty selection is rejected up front.
            if (codigos.Count == 0)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Elegí al menos un artículo."));
            }

            // The batch is capped at 50 because every article costs a category search, a path
            // lookup per suggested category and an attribute read.
            if (codigos.Count > 50)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("De a 50 artículos por vez."));
            }

            try
            {
                var (api, _) = await _conexiones.ApiAsync(alias, ct);
                var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
                await using var db = _dbFactory.CreateDbContext(alias);

                // Reads only the catalog fields used for the title and the known attributes,
                // without tracking.
                var catalogo = await db.V_Catalogo.AsNoTracking()
                    .Where(x => codigos.Contains(x.Codart))
                    .Select(x => new { x.Codart, x.Descri, x.Nommar, x.Nommod, x.Codbar, x.Codabr })
                    .ToListAsync(ct);

                // Codes are trimmed before the computation so its keys match the trimmed codart
                // used when reading results below.
                var publicables = await _calculo.CalcularAsync(db, reglas, catalogo.Select(x => x.Codart.Trim()).ToList(), ct, false);
                var fotos = await MercadoLibreFotos.ContarAsync(db, codigos, ct);

                foreach (var a in catalogo)
                {
                    var codart = a.Codart.Trim();
                    // The title comes from the description, or from the code when there is none,
                    // after cleanup and the 60-character cut.
                    var titulo = Titulo(a.Descri ?? codart);
                    var item = new MercadoLibrePreparadoDTO
                    {
                        Codart = codart,
                        Titulo = titulo,
                        Precio = publicables.GetValueOrDefault(codart)?.Precio,
                        Stock = publicables.GetValueOrDefault(codart)?.Stock,
                        Fotos = fotos.GetValueOrDefault(codart),
                    };

                    // Asks the MLA site for up to five category suggestions for the cleaned title.
                    var busqueda = await api.LeerAsync(
                        "sites/MLA/domain_discovery/search?limit=5&q=" + Uri.EscapeDataString(titulo),
                        ct);
                    // Drops suggestions without a category id and keeps only the first suggestion
                    // for each id.
                    item.Categorias = (busqueda as JsonArray ?? new())
                        .Select(s => new MercadoLibreOpcionDTO
                        {
                            Clave = MercadoLibreApp.Texto(s?["category_id"]) ?? string.Empty,
                            Texto = MercadoLibreApp.Texto(s?["category_name"]) ?? string.Empty,
                            Detalle = MercadoLibreApp.Texto(s?["domain_name"]),
                        })
                        .Where(c => c.Clave.Length > 0)
                        .GroupBy(c => c.Clave).Select(g => g.First()).ToList();

                    // Nombre corto: los últimos niveles de la ruta, tantos como hagan falta para que no se repitan.
                    var rutas = new Dictionary<string, List<string>>();
                    // Paths come through RutaAsync, so repeated categories across articles cost
                    // one request each per process.
                    foreach (var c in item.Categorias)
                    {
                        rutas[c.Clave] = await RutaAsync(api, c.Clave, ct);
                    }

                    // Labels use the last 3 path levels, then 4, 5 and 6, until all labels differ.
                    // Example: "A › B › Herramientas › Manuales › Llaves" and "C › B ›
                    // Herramientas › Manuales › Llaves" are equal at 3 and 4 levels and differ at
                    // 5. Categories with an empty path keep their category_name.
                    foreach (var n in new[] { 3, 4, 5, 6 })
                    {
                        foreach (var c in item.Categorias.Where(c => rutas[c.Clave].Count > 0))
                        {
                            c.Texto = string.Join(" › ", rutas[c.Clave].TakeLast(n));
                        }

                        if (item.Categorias.Select(c => c.Texto).Distinct().Count() == item.Categorias.Count)
                        {
                            break;
                        }
                    }

                    // The first suggestion becomes the default choice; with no suggestions,
                    // Categoria stays null and Revisar reports it as missing.
                    item.Categoria = item.Categorias.FirstOrDefault()?.Clave;
                    item.RutaCategoria = item.Categorias.FirstOrDefault()?.Texto;

                    // Known values come from the catalog. No loaded values exist yet, so an empty
                    // dictionary is passed.
                    if (item.Categoria is not null)
                    {
                        item.Atributos = await AtributosParaPublicarAsync(
                            api, item.Categoria, Conocidos(codart, a.Nommar, a.Nommod, a.Codbar, a.Codabr),
                            new Dictionary<string, string>(), ct);
                    }

                    // Runs the checklist so the screen can show what is missing before anything is
                    // sent.
                    Revisar(item);
                    dto.Items.Add(item);
                }

                return dto;
            }
            catch (MercadoLibreSinConexionException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>Vuelve a armar los atributos de un artículo preparado para la categoría elegida, conservando lo ya
        /// cargado, y revisa qué falta.</summary>
        public async Task<MercadoLibrePrepararDTO> CambiarCategoriaAsync(MercadoLibrePreparadoDTO item, CancellationToken ct = default)
        {
            // Rebuilds one prepared article's attributes for a newly chosen category, keeping the
            // user's values where the new category has the same attribute ids.
            var dto = new MercadoLibrePrepararDTO();
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // Both the category and the article code are needed, since the known values are keyed
            // off the code.
            if (string.IsNullOrWhiteSpace(item.Categoria) || string.IsNullOrWhiteSpace(item.Codart))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Elegí una categoría."));
            }

            try
            {
                var (api, _) = await _conexiones.ApiAsync(alias, ct);
                await using var db = _dbFactory.CreateDbContext(alias);
                // The catalog row can be missing; then only the code-based known values (SKU, part
                // number, condition) remain.
                var catalogo = await db.V_Catalogo.AsNoTracking()
                    .Where(x => x.Codart == item.Codart)
                    .Select(x => new { x.Nommar, x.Nommod, x.Codbar, x.Codabr })
                    .FirstOrDefaultAsync(ct);
                // Only values the user filled in are kept, keyed ignoring case to match the
                // attribute ids.
                var previos = item.Atributos.Where(x => !string.IsNullOrWhiteSpace(x.Valor))
                    .ToDictionary(x => x.Id, x => x.Valor!, StringComparer.OrdinalIgnoreCase);
                // Loaded values win over known ones. Loaded values for attribute ids the new
                // category lacks are dropped, because the result contains only category
                // attributes.
                item.Atributos = await AtributosParaPublicarAsync(
                    api, item.Categoria, Conocidos(item.Codart, catalogo?.Nommar, catalogo?.Nommod, catalogo?.Codbar, catalogo?.Codabr), previos, ct);
                // Uses the label already computed among the suggestions. Otherwise it reads only
                // the category's own name, not its full path.
                item.RutaCategoria = item.Categorias.FirstOrDefault(c => c.Clave == item.Categoria)?.Texto
                    ?? MercadoLibreApp.Texto((await api.LeerAsync("categories/" + Uri.EscapeDataString(item.Categoria), ct))?["name"]);
                Revisar(item);
                dto.Items.Add(item);
                return dto;
            }
            catch (MercadoLibreSinConexionException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Suggests categories for free text, each labelled with its full path from the root.
        /// </summary>
        public async Task<MercadoLibreCategoriasDTO> CategoriasAsync(string texto, CancellationToken ct = default)
        {
            var dto = new MercadoLibreCategoriasDTO();
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            if (string.IsNullOrWhiteSpace(texto))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Decí qué producto es (un título o unas palabras)."));
            }

            try
            {
                var (api, _) = await _conexiones.ApiAsync(alias, ct);
                // Asks the MLA site for up to eight suggestions for the trimmed text.
                var sugeridas = await api.LeerAsync(
                    "sites/MLA/domain_discovery/search?limit=8&q=" + Uri.EscapeDataString(texto.Trim()),
                    ct);
                foreach (var s in (sugeridas as JsonArray ?? new()).OfType<JsonNode>())
                {
                    var id = MercadoLibreApp.Texto(s["category_id"]);
                    // Skips suggestions without an id and ids already added, keeping the first
                    // occurrence.
                    if (id is null || dto.Items.Any(x => x.Clave == id))
                    {
                        continue;
                    }

                    // Labels with the full path. When no path can be read, it falls back to
                    // category_name, then to the id itself.
                    var ruta = await RutaAsync(api, id, ct);
                    dto.Items.Add(new MercadoLibreOpcionDTO
                    {
                        Clave = id,
                        Texto = ruta.Count > 0 ? string.Join(" › ", ruta) : MercadoLibreApp.Texto(s["category_name"]) ?? id,
                        Detalle = MercadoLibreApp.Texto(s["domain_name"]),
                    });
                }

                return dto;
            }
            catch (MercadoLibreSinConexionException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (MercadoLibreApiException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no sugirió categorías: " + ex.ParaElUsuario));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>
        /// Validates one category id and returns its path and its offerable attributes.
        /// </summary>
        public async Task<MercadoLibreCategoriaDTO> CategoriaAsync(string id, CancellationToken ct = default)
        {
            var dto = new MercadoLibreCategoriaDTO { Id = id.Trim() };
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // A blank id is rejected after the alias check, before any API call.
            if (string.IsNullOrWhiteSpace(id))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Falta la categoría (MLA…)."));
            }

            try
            {
                var (api, _) = await _conexiones.ApiAsync(alias, ct);
                // RutaAsync turns API errors into an empty path, so both an unknown id and an API
                // failure are reported here as the category not existing.
                var ruta = await RutaAsync(api, dto.Id, ct);
                if (ruta.Count == 0)
                {
                    return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no tiene la categoría " + dto.Id + "."));
                }

                dto.Ruta = string.Join(" › ", ruta);
                // No loaded values are passed, so every attribute comes back without a value.
                dto.Atributos = await AtributosAsync(api, dto.Id, null, ct);

                return dto;
            }
            catch (MercadoLibreSinConexionException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (MercadoLibreApiException ex)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no dio la categoría: " + ex.ParaElUsuario));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }
        }

        /// <summary>Los nombres de la ruta de la categoría desde la raíz; se guarda para no volver a pedirla. Vacía si
        /// Mercado Libre no la da.</summary>
        private static async Task<List<string>> RutaAsync(MercadoLibreApi api, string categoria, CancellationToken ct)
        {
            // A cached path is returned as the same List instance to every caller, so changing it
            // would change the cache; callers here only read it.
            if (Rutas.TryGetValue(categoria, out var guardada))
            {
                return guardada;
            }

            try
            {
                var c = await api.LeerAsync("categories/" + Uri.EscapeDataString(categoria), ct);
                var ruta = (c?["path_from_root"] as JsonArray)?.Select(n => MercadoLibreApp.Texto(n?["name"]))
                    .OfType<string>().ToList() ?? new List<string>();
                // Only non-empty paths are cached, so failed or empty lookups are tried again next
                // time. Cached entries never expire.
                if (ruta.Count > 0)
                {
                    Rutas[categoria] = ruta;
                }

                return ruta;
            }
            catch (MercadoLibreApiException)
            {
                // API errors give an empty, uncached path; transport errors still propagate to the
                // caller.
                return new List<string>();
            }
        }

        /// <summary>La ficha llena hasta donde alcanzan sus datos: marca, modelo, código y GTIN. Lo que falta queda vacío.</summary>
        private static Dictionary<string, string> Conocidos(string codart, string? marca, string? modelo, string? barras, string? alternativo) => new(StringComparer.OrdinalIgnoreCase)
        {
            ["BRAND"] = Limpio(marca),
            ["MODEL"] = Limpio(modelo),
            ["SELLER_SKU"] = codart,
            ["GTIN"] = Gtin(barras),
            ["ITEM_CONDITION"] = "Nuevo",
            ["PART_NUMBER"] = Limpio(alternativo) ?? codart,
        };

        /// <summary>Los atributos de la categoría que son obligatorios o que ya tienen valor, cargado o conocido; lo
        /// cargado manda sobre lo conocido.</summary>
        private static async Task<List<MercadoLibreAtributoDTO>> AtributosParaPublicarAsync(
            MercadoLibreApi api,
            string categoria,
            Dictionary<string, string> conocidos,
            Dictionary<string, string> cargados,
            CancellationToken ct)
        {
            // Reads all offerable attributes without values, then keeps the ones needed for a new
            // listing.
            var atributos = await AtributosAsync(api, categoria, null, ct);
            // Keeps required attributes plus those with a known or loaded key. Known keys are
            // present even when their value is null (for example, no brand), so such attributes
            // still appear, empty.
            var pedidos = atributos.Where(x => x.Obligatorio || conocidos.ContainsKey(x.Id) || cargados.ContainsKey(x.Id)).ToList();
            foreach (var a in pedidos)
            {
                // A loaded value wins over a known one; if neither has one, Valor stays null.
                a.Valor = cargados.GetValueOrDefault(a.Id) ?? conocidos.GetValueOrDefault(a.Id);
            }

            return pedidos;
        }

        /// <summary>Lo elemental de un alta: título, categoría, precio, stock, fotos y atributos obligatorios.</summary>
        private static void Revisar(MercadoLibrePreparadoDTO p)
        {
            // The list is cleared first, so calling Revisar again (as PublicarAsync does) never
            // piles up duplicate entries.
            p.Faltan.Clear();
            if (string.IsNullOrWhiteSpace(p.Titulo))
            {
                p.Faltan.Add("Título");
            }

            if (p.Categoria is null)
            {
                p.Faltan.Add("Categoría");
            }

            // A null, zero or negative price is missing.
            if (p.Precio is null or <= 0)
            {
                p.Faltan.Add("Precio (el artículo no tiene precio en la lista de la regla)");
            }

            // A null, zero or negative stock is missing.
            if (p.Stock is null or <= 0)
            {
                p.Faltan.Add("Stock (Mercado Libre no deja publicar sin stock)");
            }

            // Fotos is the count from MercadoLibreFotos.ContarAsync, not the uploaded ids; zero
            // blocks publishing.
            if (p.Fotos == 0)
            {
                p.Faltan.Add("Una foto como mínimo");
            }

            // Each required attribute left blank adds its display name to the list.
            foreach (var a in p.Atributos.Where(a => a.Obligatorio && string.IsNullOrWhiteSpace(a.Valor)))
            {
                p.Faltan.Add(a.Nombre);
            }
        }

        /// <summary>
        /// Checks a publish request, then publishes or validates. A real publish runs in the
        /// background unless esperar is set.
        /// </summary>
        public async Task<MercadoLibreResultadoDTO> PublicarAsync(
            MercadoLibrePublicarRequestDTO pedido,
            CancellationToken ct = default,
            bool esperar = false)
        {
            var dto = new MercadoLibreResultadoDTO();
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(dto, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            // An empty request is rejected before any check.
            if (pedido.Items.Count == 0)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Elegí al menos un artículo."));
            }

            // Only the two known listing types and new or used condition are accepted.
            if (pedido.Tipo is not ("gold_special" or "gold_pro") || pedido.Condicion is not ("new" or "used"))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Tipo de publicación o condición desconocidos."));
            }

            // The checklist is run again on the items as the client sent them, since they may have
            // been edited after preparation.
            foreach (var p in pedido.Items)
            {
                Revisar(p);
            }

            // The first incomplete item rejects the whole batch, naming its code and what it
            // lacks.
            if (pedido.Items.FirstOrDefault(p => p.Faltan.Count > 0) is { } incompleto)
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError(
                    $"A {incompleto.Codart} le falta: {string.Join(", ", incompleto.Faltan)}."));
            }

            // Validation does not open a job. A real publish must start one, and EmpezarTrabajo
            // refusing it is reported as another job already running for the tenant.
            if (!pedido.SoloValidar && !_actividad.EmpezarTrabajo(alias, "Publicando en Mercado Libre", pedido.Items.Count))
            {
                return Fallar(dto, ServiceErrorBase.CreateParameterError("Ya hay un trabajo en marcha. Esperá a que termine."));
            }

            // The user is read here while the request context still exists, because the background
            // task below cannot read it.
            var usuario = Usuario();
            // Validation and explicit waiting run inline and return the detailed result.
            if (pedido.SoloValidar | esperar)
            {
                return await PublicarTodosAsync(alias, pedido, usuario, ct);
            }

            // Runs without the request's cancellation token so publishing goes on after the
            // response is sent. Its returned DTO is discarded, and progress and outcome are
            // reported through the activity job and log.
            _ = Task.Run(() => PublicarTodosAsync(alias, pedido, usuario, CancellationToken.None));
            dto.EnSegundoPlano = true;
            // Builds the immediate reply, with singular or plural wording by item count.
            dto.Mensaje = $"Publicando {pedido.Items.Count} {(pedido.Items.Count == 1 ? "artículo" : "artículos")}: el avance se ve acá mismo.";
            return dto;
        }

        /// <summary>Da de alta (o solo valida) cada artículo con su modo de envío, fotos, atributos, garantía y
        /// descripción; guarda el vínculo y registra la actividad.</summary>
        private async Task<MercadoLibreResultadoDTO> PublicarTodosAsync(
            string alias,
            MercadoLibrePublicarRequestDTO pedido,
            string? usuario,
            CancellationToken ct)
        {
            // Publicados collects "code (id)" strings for the messages; advertencias collects
            // codes whose validation only failed on the shipping mode.
            var dto = new MercadoLibreResultadoDTO();
            var publicados = new List<string>();
            var advertencias = new List<string>();

            try
            {
                // Connection, rules and context are set up once for the batch. A failure here
                // skips every item and lands in the outer catch as one "-" failure.
                var (api, conexion) = await _conexiones.ApiAsync(alias, ct);
                var reglas = MercadoLibreVinculos.Reglas(await _conexiones.LeerReglasAsync(alias, ct));
                await using var db = _dbFactory.CreateDbContext(alias);

                // El modo de envío que admite la cuenta, por categoría.
                var envios = new Dictionary<string, (string Modo, string Modos)>(StringComparer.OrdinalIgnoreCase);

                // Each item has its own try, so an API error on one item is recorded and the loop
                // goes on with the next.
                foreach (var p in pedido.Items)
                {
                    try
                    {
                        // The shipping mode is looked up once per category (ignoring case) and
                        // reused for later items in the same category.
                        if (!envios.TryGetValue(p.Categoria!, out var envio))
                        {
                            envios[p.Categoria!] = envio = await ModoEnvioAsync(api, conexion.VendedorId, p.Categoria!, ct);
                        }

                        // Picture ids come from the two-hour cache when present; otherwise images
                        // are converted and uploaded now.
                        var fotos = await FotosAsync(api, db, alias, p.Codart!, ct);

                        // Accounts with user products send the title as family_name. The code is
                        // appended as SELLER_SKU, and DistinctBy keeps the first entry per id, so
                        // a SELLER_SKU the user filled in wins. Local pick-up and free shipping
                        // are always sent as false.
                        var cuerpo = new Dictionary<string, object?>
                        {
                            [conexion.Cuenta.UserProducts ? "family_name" : "title"] = p.Titulo!.Trim(),
                            ["category_id"] = p.Categoria,
                            ["price"] = p.Precio,
                            ["currency_id"] = "ARS",
                            ["available_quantity"] = p.Stock,
                            ["buying_mode"] = "buy_it_now",
                            ["listing_type_id"] = pedido.Tipo,
                            ["condition"] = pedido.Condicion,
                            ["attributes"] = p.Atributos.Where(a => !string.IsNullOrWhiteSpace(a.Valor))
                                .Select(a => new { id = a.Id, value_name = a.Valor!.Trim() })
                                .Append(new { id = "SELLER_SKU", value_name = p.Codart })
                                .DistinctBy(a => a.id).ToList(),
                            ["shipping"] = new { mode = envio.Modo, local_pick_up = false, free_shipping = false },
                        };

                        // Pictures are sent only when at least one upload returned an id.
                        if (fotos.Count > 0)
                        {
                            cuerpo["pictures"] = fotos.Select(f => new { id = f }).ToList();
                        }

                        // Warranty comes from the tenant rules. Without a warranty type, no
                        // sale_terms are sent.
                        if (!string.IsNullOrWhiteSpace(reglas.GarantiaTipo))
                        {
                            // «Sin garantía», o sin tiempo cargado, va solo con el tipo.
                            cuerpo["sale_terms"] = reglas.GarantiaTipo == "Sin garantía" || string.IsNullOrWhiteSpace(reglas.GarantiaTiempo)
                                ? new object[] { new { id = "WARRANTY_TYPE", value_name = reglas.GarantiaTipo } }
                                : new object[]
                                {
                                    new { id = "WARRANTY_TYPE", value_name = reglas.GarantiaTipo },
                                    new { id = "WARRANTY_TIME", value_name = reglas.GarantiaTiempo.Trim() },
                                };
                        }

                        // Validation sends the same body to items/validate. An error mentioning
                        // "has not mode" counts as a warning and the item is still counted as
                        // done; any other API error is recorded as a failure.
                        if (pedido.SoloValidar)
                        {
                            try
                            {
                                await api.CrearAsync("items/validate", cuerpo, ct);
                            }
                            catch (MercadoLibreApiException ex) when (ex.Mensaje.Contains("has not mode", StringComparison.OrdinalIgnoreCase))
                            {
                                advertencias.Add(p.Codart!);
                            }

                            dto.Hechos++;
                            // Validation stops here for the item, so no description, link or job
                            // progress is written.
                            continue;
                        }

                        // Creates the listing. A reply without an id is turned into an API
                        // exception, so the item is recorded as a failure.
                        var creado = await api.CrearAsync("items", cuerpo, ct);
                        var itemId = MercadoLibreApp.Texto(creado?["id"])
                            ?? throw new MercadoLibreApiException(500, "Mercado Libre no devolvió el número de publicación.", null);

                        // La descripción se manda aparte. La que el usuario escribió en la pantalla manda por sobre la
                        // del artículo.
                        var descripcion = Limpio(p.Descripcion)
                            ?? await db.Articulos.AsNoTracking()
                                .Where(a => a.Codigo == p.Codart).Select(a => a.Observ).FirstOrDefaultAsync(ct);
                        // A description the user typed wins over the article's Observ field, and a
                        // blank result sends nothing.
                        if (!string.IsNullOrWhiteSpace(descripcion))
                        {
                            await api.CrearAsync("items/" + Uri.EscapeDataString(itemId) + "/description", new { plain_text = descripcion.Trim() }, ct);
                        }

                        // The new listing is added to the local snapshot from the creation reply.
                        if (creado is not null)
                        {
                            _mapa.Guardar(alias, conexion.VendedorId, MercadoLibreMapa.DesdeItem(creado));
                        }

                        // El vínculo se crea solo si el artículo no tenía uno.
                        var vinculo = await db.Articulos_Meli
                            .AnyAsync(m => m.Codart == p.Codart, ct);
                        // A link row is added only when the article has none. An existing link is
                        // left as it was, pointing to its earlier listing.
                        if (!vinculo)
                        {
                            // The stored title is cut to 60 characters, and the link starts active
                            // with synchronization on.
                            db.Articulos_Meli.Add(new Articulos_MeliModel
                            {
                                Codart = p.Codart!,
                                Ml_Item_Id = itemId,
                                Titulo_Ml = MercadoLibreDescriptor.Recortar(p.Titulo, 60),
                                Category_Id = p.Categoria ?? string.Empty,
                                Listing_Type = pedido.Tipo,
                                Condition = pedido.Condicion,
                                Precio = p.Precio,
                                Status = "A",
                                Sync_Stop = false,
                                Last_Sync = DateTime.Now,
                            });
                            // Saving happens per item. A DbUpdateException is not caught by the
                            // item catch, so it reaches the outer catch and the remaining items
                            // are not processed.
                            await db.SaveChangesAsync(ct);
                        }

                        // Counts as done only after creation, description and link all succeeded.
                        publicados.Add(p.Codart + " (" + itemId + ")");
                        dto.Hechos++;
                    }
                    catch (MercadoLibreApiException ex)
                    {
                        // The failure detail shows the shipping mode sent and the modes the
                        // account reported, when a lookup for that category was made.
                        dto.Fallas.Add(new MercadoLibreOpcionDTO
                        {
                            Clave = p.Codart!,
                            Texto = ex.ParaElUsuario,
                            Detalle = envios.TryGetValue(p.Categoria ?? string.Empty, out var envio)
                                ? $"Envío {envio.Modo} (la cuenta tiene: {envio.Modos})" : null,
                        });
                    }

                    if (!pedido.SoloValidar)
                    {
                        // Progress counts processed items, successes plus failures.
                        _actividad.AvanzarTrabajo(alias, dto.Hechos + dto.Fallas.Count);
                    }
                }
            }
            catch (Exception ex) when (ex is MercadoLibreSinConexionException or HttpRequestException or TaskCanceledException
                or MercadoLibreApiException or DbUpdateException)
            {
                // A batch-level failure is recorded under the "-" key, with text chosen by
                // exception type.
                dto.Fallas.Add(new MercadoLibreOpcionDTO
                {
                    Clave = "-",
                    Texto = ex is MercadoLibreSinConexionException s ? s.Message
                        : ex is MercadoLibreApiException a ? a.ParaElUsuario
                        : ex is DbUpdateException ? "No se pudo guardar el vínculo con la publicación."
                        : "Mercado Libre no respondió.",
                });
            }

            // Example for a real publish: 2 published and 1 failed gives "2 publicados (A (id1), B
            // (id2)); 1 no: C: reason". Validation messages report either acceptance, with the
            // shipping-mode warning when any was seen, or the count and the first failure.
            dto.Mensaje = pedido.SoloValidar
                ? dto.Fallas.Count == 0
                    ? "Mercado Libre aceptaría " + (dto.Hechos == 1 ? "el artículo" : $"los {dto.Hechos}") + ": está todo para publicar."
                        + (advertencias.Count > 0 ? " El validador de Mercado Libre todavía no reconoce el envío de la cuenta; al publicar se toma igual." : string.Empty)
                    : $"{dto.Fallas.Count} no pasarían: {dto.Fallas[0].Clave}: {dto.Fallas[0].Texto}"
                : dto.Fallas.Count == 0
                    ? $"Listo: {(dto.Hechos == 1 ? "publicado" : $"{dto.Hechos} publicados")} ({string.Join(", ", publicados)})."
                    : $"{dto.Hechos} {(dto.Hechos == 1 ? "publicado" : "publicados")}{(publicados.Count > 0 ? " (" + string.Join(", ", publicados) + ")" : "")}; {dto.Fallas.Count} no: {dto.Fallas[0].Clave}: {dto.Fallas[0].Texto}";

            // Only real publishes close the job and write the log. The result is Reintentar when
            // any item failed, and the detail lists up to five published items and three failures.
            if (!pedido.SoloValidar)
            {
                _actividad.TerminarTrabajo(alias, dto.Mensaje, dto.Fallas.Count > 0);
                _actividad.Registrar(alias, new MercadoLibreActividadDTO
                {
                    Sentido = MercadoLibreSentido.HaciaMercadoLibre,
                    Resultado = dto.Fallas.Count == 0 ? MercadoLibreResultado.Hecho : MercadoLibreResultado.Reintentar,
                    Que = dto.Hechos == 1 ? "Artículo publicado" : $"{dto.Hechos} artículos publicados",
                    Detalle = $"{usuario ?? "Un usuario"} publicó " + string.Join(", ", publicados.Take(5))
                        + (publicados.Count > 5 ? $" y {publicados.Count - 5} más" : "") + "."
                        + (dto.Fallas.Count > 0 ? " No se pudo con " + string.Join("; ", dto.Fallas.Take(3).Select(f => f.Clave + ": " + f.Texto)) + "." : string.Empty),
                    QueHacer = dto.Fallas.Count > 0 ? "Abrí «Publicar artículos», completá lo que pide Mercado Libre y probá de nuevo." : null,
                });
            }

            return dto;
        }

        /// <summary>El modo de envío para una categoría: me2 si la cuenta lo tiene o no informa ninguno; si no,
        /// «not_specified». Devuelve también los modos que informó la cuenta.</summary>
        private static async Task<(string Modo, string Modos)> ModoEnvioAsync(MercadoLibreApi api, long vendedor, string categoria, CancellationToken ct)
        {
            // Uses me2 when the account reports it or reports no mode at all; otherwise
            // not_specified. Example: modes {custom, not_specified} give ("not_specified",
            // "custom, not_specified").
            try
            {
                var leidos = await api.LeerAsync($"users/{vendedor}/shipping_modes?category_id={Uri.EscapeDataString(categoria)}", ct) as JsonArray ?? new();
                var modos = leidos.Select(m => MercadoLibreApp.Texto(m?["mode"])).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
                return modos.Count == 0 || modos.Contains("me2") ? ("me2", modos.Count == 0 ? "ninguno informado" : string.Join(", ", modos))
                    : ("not_specified", string.Join(", ", modos));
            }
            catch (MercadoLibreApiException ex)
            {
                // An API error still publishes with me2 and records the error status in the second
                // value for the failure detail.
                return ("me2", $"no se pudo leer ({ex.Estado})");
            }
        }

        /// <summary>Las fotos del artículo subidas a Mercado Libre, una vez por código y cuenta: los ids se reusan
        /// durante dos horas.</summary>
        private static async Task<List<string>> FotosAsync(
            MercadoLibreApi api,
            global::SabioDbContext.SabioDbContext db,
            string alias,
            string codart,
            CancellationToken ct)
        {
            // The cache key combines tenant and code, so the same code under two tenants never
            // shares picture ids.
            var clave = alias + "|" + codart;
            // A cached entry is used only while it is within its two hours (UTC) and holds at
            // least one id.
            if (FotosSubidas.TryGetValue(clave, out var guardada) && guardada.Vence > DateTime.UtcNow && guardada.Ids.Count > 0)
            {
                return guardada.Ids;
            }

            var ids = await SubirFotosAsync(api, db, codart, ct);
            // Empty upload results are not cached, so the next publish tries to upload again.
            if (ids.Count > 0)
            {
                FotosSubidas[clave] = (DateTime.UtcNow.AddHours(2), ids);
            }

            return ids;
        }

        private static async Task<List<string>> SubirFotosAsync(
            MercadoLibreApi api,
            global::SabioDbContext.SabioDbContext db,
            string codigo,
            CancellationToken ct)
        {
            // Joins article images to stored images and takes up to TopeFotos by Orden and then
            // Numero. Empty byte arrays are skipped, and an image the converter returns as null is
            // dropped.
            var fotos = (await db.Img_Art.AsNoTracking()
                .Join(db.Imagenes.AsNoTracking(), ia => ia.Imagen, i => i.Numero, (ia, i) => new { ia, i })
                .Where(x => x.ia.Codart == codigo && x.i.Imagen != null)
                .OrderBy(x => x.i.Orden).ThenBy(x => x.i.Numero).Select(x => x.i.Imagen)
                .Take(TopeFotos).ToListAsync(ct))
                .OfType<byte[]>().Where(b => b.Length > 0).Select(b => ImagenesSkia.FotoMercadoLibre(b, 600, 1600, 88))
                .OfType<byte[]>().ToList();

            var ids = new List<string>();
            // The counter numbers every attempted upload for the file name (code-1.jpg,
            // code-2.jpg…), including uploads whose reply has no id.
            var n = 0;
            foreach (var f in fotos)
            {
                n++;
                var archivo = (await api.SubirAsync("pictures/items/upload", "file", f, $"{codigo}-{n}.jpg", "image/jpeg", ct))?["id"];
                // Uploads that return no id are skipped; the others keep the image order.
                if (MercadoLibreApp.Texto(archivo) is { } id)
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>El título para Mercado Libre: sin espacios de más, con mayúscula inicial en cada palabra si venía
        /// todo en mayúsculas, y de hasta 60 caracteres.</summary>
        private static string Titulo(string texto)
        {
            // Collapses runs of spaces to one and trims the ends.
            var limpio = string.Join(' ', texto.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // Text with no lowercase letter is treated as shouting and title-cased. For example,
            // "TALADRO  PERCUTOR" becomes "Taladro Percutor". Text that already has any lowercase
            // letter keeps its casing.
            if (!limpio.Any(char.IsLower) && limpio.Length > 1)
            {
                limpio = Ar.TextInfo.ToTitleCase(limpio.ToLower(Ar));
            }

            // Cuts to 60 characters and then trims trailing spaces, so a cut title can end up
            // shorter than 60.
            return limpio.Length > 60 ? limpio[..60].TrimEnd() : limpio;
        }

        private static string? Gtin(string? codigo)
        {
            // Solo valen como GTIN los códigos de 8, 12, 13 o 14 dígitos.
            var limpio = codigo?.Trim();
            // After trimming, keeps only digit strings of length 8 or 12–14; anything else,
            // including null, gives null. For example, a 13-digit code passes and "12345" does
            // not.
            return limpio is { Length: 8 or (>= 12 and <= 14) } && limpio.All(char.IsDigit) ? limpio : null;
        }

        /// <summary>
        /// Blank or null text becomes null; anything else is trimmed.
        /// </summary>
        private static string? Limpio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

        /// <summary>
        /// Marks the same instance as failed and returns it, so callers can return it directly;
        /// fields filled before the failure stay set.
        /// </summary>
        private static T Fallar<T>(T dto, ErrorModelDTO error) where T : ResponseModelDTO
        {
            dto.Success = false;
            dto.Error = error;
            return dto;
        }

        /// <summary>El valor de un término de venta («sale_terms») por su id.</summary>
        private static string? Termino(JsonArray? terminos, string clave) =>
            MercadoLibreApp.Texto(terminos?.FirstOrDefault(t => MercadoLibreApp.Texto(t?["id"]) == clave)?["value_name"]);

        /// <summary>Los tipos de publicación conocidos (Clásica, Premium) a los que se puede pasar la publicación.</summary>
        private static async Task<List<MercadoLibreOpcionDTO>> TiposDisponiblesAsync(MercadoLibreApi api, string id, CancellationToken ct)
        {
            // Keeps only the known types (Clásica, Premium) found among the listing's upgrades and
            // downgrades, without duplicates.
            var tipos = new List<MercadoLibreOpcionDTO>();
            foreach (var c in new[] { "available_upgrades", "available_downgrades" })
            {
                // An API error on one list is ignored, so the other list is still read and an
                // empty result just means no change is offered.
                try
                {
                    var lista = await api.LeerAsync($"items/{Uri.EscapeDataString(id)}/{c}", ct);
                    if (lista is JsonArray a)
                    {
                        foreach (var t in a)
                        {
                            var tipo = MercadoLibreApp.Texto(t?["id"]);
                            // A type appears once even when both lists include it, named from
                            // Tipos.
                            if (tipo is not null && Tipos.Any(x => x.Tipo == tipo) && tipos.All(x => x.Clave != tipo))
                            {
                                tipos.Add(new MercadoLibreOpcionDTO { Clave = tipo, Texto = Tipos.First(x => x.Tipo == tipo).Nombre });
                            }
                        }
                    }
                }
                catch (MercadoLibreApiException)
                {
                }
            }

            return tipos;
        }

        /// <summary>El nombre con que se muestra un modo de envío.</summary>
        private static string ModoEnvioTexto(string modo) => modo switch
        {
            "me2" => "Mercado Envíos",
            "me1" => "Mercado Envíos 1",
            "custom" => "envío propio",
            "not_specified" => "«a convenir con el comprador»",
            _ => modo,
        };

        /// <summary>
        /// Guarda la ficha: lo que el pedido trae (lo que viene en null no se toca) va a la publicación de Mercado
        /// Libre; el recargo propio y el «sin sincronizar», al vínculo del artículo. Devuelve la ficha como queda.
        /// </summary>
        public async Task<MercadoLibreFichaDTO> GuardarFichaAsync(string id, MercadoLibreGuardarFichaRequestDTO pedido, CancellationToken ct = default)
        {
            // Writes the requested edits to the listing, then to the local link, and returns the
            // reloaded view.
            var alias = Alias();
            if (alias is null)
            {
                return Fallar(new MercadoLibreFichaDTO(), ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa."));
            }

            try
            {
                var (api, _) = await _conexiones.ApiAsync(alias, ct);
                // The escaped item path is shared by the body update, the listing-type change and
                // the description update.
                var ruta = "items/" + Uri.EscapeDataString(id);
                var cuerpo = new Dictionary<string, object?>();
                // Blank fields are left out, so they never overwrite what the listing has.
                if (!string.IsNullOrWhiteSpace(pedido.Titulo)) cuerpo["title"] = pedido.Titulo.Trim();
                if (!string.IsNullOrWhiteSpace(pedido.Condicion)) cuerpo["condition"] = pedido.Condicion;

                // Los atributos cargados y las medidas del embalaje (en cm y g, como se leen).
                var atributos = pedido.Atributos.Where(a => !string.IsNullOrWhiteSpace(a.Texto))
                    .Select(a => new { id = a.Clave, value_name = a.Texto.Trim() }).ToList();
                // Package sizes are sent only when positive, in invariant format, such as "12.5
                // cm" or "800 g".
                if (pedido.Paquete is { } paquete)
                {
                    foreach (var (clave, valor, unidad) in new[] { ("SELLER_PACKAGE_HEIGHT", paquete.Alto, "cm"), ("SELLER_PACKAGE_WIDTH", paquete.Ancho, "cm"), ("SELLER_PACKAGE_LENGTH", paquete.Largo, "cm"), ("SELLER_PACKAGE_WEIGHT", paquete.Peso, "g") })
                        if (valor is > 0) atributos.Add(new { id = clave, value_name = $"{valor.Value.ToString(CultureInfo.InvariantCulture)} {unidad}" });
                }
                // Attributes are sent only when at least one has a value.
                if (atributos.Count > 0) cuerpo["attributes"] = atributos;

                // Shipping keys are added only for values the request carries, so omitted ones
                // keep their current setting.
                var envio = new Dictionary<string, object?>();
                if (!string.IsNullOrWhiteSpace(pedido.ModoEnvio)) envio["mode"] = pedido.ModoEnvio;
                if (pedido.EnvioGratis is { } gratis) envio["free_shipping"] = gratis;
                if (pedido.RetiroEnPersona is { } retiro) envio["local_pick_up"] = retiro;
                if (envio.Count > 0) cuerpo["shipping"] = envio;

                // La garantía («Sin garantía», o sin tiempo, va solo con el tipo) y los días de despacho.
                var terminos = new List<object>();
                // The warranty time goes only with a type other than "Sin garantía" and only when
                // not blank.
                if (!string.IsNullOrWhiteSpace(pedido.GarantiaTipo))
                {
                    terminos.Add(new { id = "WARRANTY_TYPE", value_name = pedido.GarantiaTipo });
                    if (pedido.GarantiaTipo != "Sin garantía" && !string.IsNullOrWhiteSpace(pedido.GarantiaTiempo))
                        terminos.Add(new { id = "WARRANTY_TIME", value_name = pedido.GarantiaTiempo.Trim() });
                }
                // Days to dispatch are sent as text like "5 días"; zero or null sends nothing.
                if (pedido.DiasDespacho is > 0) terminos.Add(new { id = "MANUFACTURING_TIME", value_name = $"{pedido.DiasDespacho} días" });
                if (terminos.Count > 0) cuerpo["sale_terms"] = terminos;

                // Runs in order: body, listing type, description. If a later call fails, the
                // earlier changes are already applied on Mercado Libre. A non-null empty
                // description is still sent, as an empty text.
                if (cuerpo.Count > 0) await api.CambiarAsync(ruta, cuerpo, ct);
                if (!string.IsNullOrWhiteSpace(pedido.Tipo)) await api.CrearAsync(ruta + "/listing_type", new { id = pedido.Tipo }, ct);
                if (pedido.Descripcion is not null) await api.CambiarAsync(ruta + "/description", new { plain_text = pedido.Descripcion.Trim() }, ct);

                // The database is opened only when a local field was requested.
                if (pedido.RecargoPropio.HasValue || pedido.SinSincronizar.HasValue)
                {
                    await using var db = _dbFactory.CreateDbContext(alias);
                    // Updates every link row pointing to this listing.
                    foreach (var vinculo in await db.Articulos_Meli.Where(m => m.Ml_Item_Id == id).ToListAsync(ct))
                    {
                        // Un recargo 0 borra el propio (la ficha lo muestra igual que sin recargo).
                        if (pedido.RecargoPropio.HasValue) vinculo.Poruti = pedido.RecargoPropio.Value == 0 ? null : pedido.RecargoPropio;
                        // Poruti uses 0 to clear the surcharge (it becomes null); SinSincronizar
                        // is copied as given.
                        if (pedido.SinSincronizar.HasValue) vinculo.Sync_Stop = pedido.SinSincronizar;
                    }
                    // One save covers all matched rows; if no row matches, nothing is written.
                    await db.SaveChangesAsync(ct);
                }
            }
            catch (MercadoLibreSinConexionException ex)
            {
                return Fallar(new MercadoLibreFichaDTO(), ServiceErrorBase.CreateParameterError(ex.Message));
            }
            catch (MercadoLibreApiException ex)
            {
                // An API rejection reports the exception's message prefixed with "no aceptó el
                // cambio".
                return Fallar(new MercadoLibreFichaDTO(), ServiceErrorBase.CreateParameterError("Mercado Libre no aceptó el cambio: " + ex.Message));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return Fallar(new MercadoLibreFichaDTO(), ServiceErrorBase.CreateParameterError("Mercado Libre no respondió. Probá de nuevo en un rato."));
            }

            // The reload reads everything back from Mercado Libre. If the reload fails, its
            // failure DTO is returned even though the changes were already applied.
            return await FichaAsync(id, ct);
        }
    }
}
