/*
 * Answers price-list queries against the tenant database named by the request's "Alias" claim.
 * ConsultarAsync filters the catalogue view, pages it by Codart, prices each article on the page,
 * applies client discounts and attaches physical and available stock.
 * ObtenerPreciosListasArticuloAsync prices one article across every price list, taking into
 * account offers, composition costs, currency conversion and an internal-tax adjustment. The
 * remaining methods fetch per-depot stock detail and update an article's Observ text, writing an
 * event-log entry. Each method opens and disposes its own context through the factory, and
 * exceptions are logged and returned as error responses or null.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.DTOModels;
using System.Security.Claims;
using System.Text.Json;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Implementación del servicio de consulta de precios por lista.
    /// </summary>
    public partial class ConsultaListaPreciosService : ServiceErrorBase, IConsultaListaPreciosService
    {
        /// <summary>
        /// Used to read the "Alias" and "UserId" claims of the current request, so this service
        /// only works inside an HTTP request.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Creates a context per call, keyed by the lowercased alias; each public method disposes
        /// its own context when it finishes.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IPreciosService _preciosService;
        private readonly IStockService _stockService;
        private readonly IStockReglasService _stockReglasService;
        private readonly INoConStockDetalleService _noConStockDetalleService;
        private readonly ICacheService _cacheService;
        private readonly IUseCaseEventLogService _useCaseEventLogService;

        /// <summary>
        /// Upper bound for Registros: a request for 500 rows per page is served 200, and a request
        /// for 0 is served 1.
        /// </summary>
        private const int MaxPageSize = 200;

        public ConsultaListaPreciosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IPreciosService preciosService,
            IStockService stockService,
            IStockReglasService stockReglasService,
            INoConStockDetalleService noConStockDetalleService,
            ICacheService cacheService,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _httpContextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _preciosService = preciosService;
            _stockService = stockService;
            _stockReglasService = stockReglasService;
            _noConStockDetalleService = noConStockDetalleService;
            _cacheService = cacheService;
            _useCaseEventLogService = useCaseEventLogService;
        }

        #region API publica

        /// <summary>
        /// Never throws: validation failures and exceptions come back with Success false and an
        /// Error. TotalCount, Pagina and PageSize are filled even when the page turns out empty.
        /// </summary>
        public async Task<ConsultaListaPreciosResponseDTO> ConsultarAsync(ConsultaListaPreciosFiltrosDTO filtros)
        {
            var response = new ConsultaListaPreciosResponseDTO();

            try
            {
                // A null filter object becomes defaults, which have ListaPrecios 0, so the request
                // then fails the list check below.
                filtros ??= new ConsultaListaPreciosFiltrosDTO();

                var alias = ObtenerAlias();

                // Without an alias no tenant database can be selected, so the request is rejected
                // as unauthorized before any query runs.
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                if (filtros.ListaPrecios <= 0)
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Seleccioná una lista de precios para consultar.");
                    return response;
                }

                // Normalises paging and context. Pagina -3 becomes 1, Moneda 0 or less becomes 1,
                // the time part of the date is dropped, and a missing or zero Deposito leaves
                // depositos null, meaning no single-depot restriction.
                var pagina = Math.Max(1, filtros.Pagina);
                var registros = Math.Clamp(filtros.Registros, 1, MaxPageSize);
                var moneda = filtros.Moneda <= 0 ? (short)1 : filtros.Moneda;
                var fecha = filtros.Fecha?.Date ?? DateTime.Today;
                var deposito = filtros.Deposito.GetValueOrDefault();
                var depositos = deposito > 0 ? new List<short> { deposito } : null;

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // The query is filtered but neither ordered nor paged. Both branches below order
                // by Codart so that pages are stable.
                var query = AplicarFiltros(db, filtros);

                // A blank or whitespace-only operator disables the available-stock filter.
                var operadorStock = filtros.StockDisponibleOperador?.Trim();
                var filtraStockDisponible = !string.IsNullOrEmpty(operadorStock);

                // Stock comes from separate service queries rather than from the catalogue view.
                // Stock filters therefore force loading every matching code and filtering in
                // memory, and TotalCount then counts only the rows that pass those filters.
                var necesitaTodosHashes = filtros.SoloConStockFisico || filtraStockDisponible;

                Dictionary<string, decimal>? stockFisTodos = null;
                Dictionary<string, decimal>? stockComTodos = null;
                List<string> pageCodarts;

                if (necesitaTodosHashes)
                {
                    // Traer TODOS los codart que matchean los filtros sin paginar
                    var todosCodarts = await query
                        .OrderBy(x => x.Codart)
                        .Select(x => x.Codart)
                        .ToListAsync();

                    // Loads physical stock for the depot scope as a whole, not just the matching
                    // codes. The dictionary is reused later as the page's stock, so no second
                    // stock query runs.
                    stockFisTodos = await _stockService
                        .QueryStockFisicoDepositos(db, depositos)
                        .ToDictionaryAsync(s => s.Codart, s => s.Cantidad);

                    if (filtraStockDisponible)
                    {
                        // Committed stock is loaded only for the available-stock filter. With
                        // SoloConStockFisico alone, stockComTodos stays null and the page falls
                        // back to the cached lookup later.
                        stockComTodos = await _stockReglasService
                            .QueryStockComprometidoPorArticulo(db, deposito)
                            .ToDictionaryAsync(s => s.Codart, s => s.Cantidad);
                    }

                    // Filtrar y paginar en memoria
                    var filtradosCodarts = todosCodarts
                        .Where(c =>
                        {
                            // A code with no stock row counts as 0, so SoloConStockFisico excludes
                            // it.
                            var fis = stockFisTodos.GetValueOrDefault(c);
                            if (filtros.SoloConStockFisico && fis <= 0) return false;
                            if (filtraStockDisponible)
                            {
                                var com = stockComTodos?.GetValueOrDefault(c) ?? 0m;
                                // Available stock is physical minus committed. For example,
                                // physical 10 and committed 4 give 6; with operator ">=" and
                                // cantidad 5, 6 >= 5 keeps the article.
                                return CumpleOperadorStock(fis - com, operadorStock!, filtros.StockDisponibleCantidad);
                            }
                            return true;
                        })
                        .ToList();

                    response.TotalCount = filtradosCodarts.Count;
                    // Paging happens after filtering. Page 3 with 50 rows skips 100 codes and
                    // takes the next 50.
                    pageCodarts = filtradosCodarts.Skip((pagina - 1) * registros).Take(registros).ToList();
                }
                else
                {
                    // The count runs on the unpaged query, so TotalCount covers every match, not
                    // just the page.
                    var totalCount = await query.CountAsync();
                    response.TotalCount = totalCount;

                    pageCodarts = await query
                        .OrderBy(x => x.Codart)
                        .Skip((pagina - 1) * registros)
                        .Take(registros)
                        .Select(x => x.Codart)
                        .ToListAsync();
                }

                response.Pagina = pagina;
                response.PageSize = registros;

                // An empty page still returns Success. TotalCount can be above zero here when the
                // requested page lies beyond the last one.
                if (pageCodarts.Count == 0)
                {
                    return response;
                }

                // Datos del catálogo para los codart paginados
                var catalogo = await db.V_Catalogo
                    .AsNoTracking()
                    .Where(x => pageCodarts.Contains(x.Codart))
                    .Select(x => new
                    {
                        x.Codart,
                        x.Descri,
                        x.Nomsub,
                        x.Nommar,
                        x.Observ,
                        x.Numimg,
                        x.Numimg_Size,
                        x.Moneda,
                        x.Rubro,
                        x.Subrub,
                        x.Marca,
                        x.Sindto,
                        x.Iva,
                        x.Prelis,
                        x.Cosrep,
                        x.Bonifi,
                        x.Impint
                    })
                    .ToListAsync();

                // The case-insensitive map lets the page codes find their rows even if the view
                // returns a different letter case.
                var catalogoMap = catalogo.ToDictionary(x => x.Codart, StringComparer.OrdinalIgnoreCase);

                Dictionary<string, (decimal PrecioSinIva, decimal PrecioConIva)> montos;

                // SinExcepciones uses the local formula, which multiplies list factor, Prelis and
                // subrubro factor. Otherwise the shared pricing service computes the price.
                // CosrepConBonifi removes Bonifi as a percentage: Cosrep 100 with Bonifi 10 gives
                // 90.
                if (filtros.SinExcepciones)
                {
                    montos = await CalcularPreciosSinExcepcionesAsync(
                        db,
                        filtros.ListaPrecios,
                        moneda,
                        fecha,
                        catalogo.Select(x => new ArticuloBaseSinExcepciones
                        {
                            Codart = x.Codart,
                            Prelis = x.Prelis ?? 0m,
                            Iva = x.Iva ?? 0m,
                            Moneda = x.Moneda,
                            Subrub = x.Subrub,
                            CosrepConBonifi = (x.Cosrep ?? 0m) * (1 - (x.Bonifi ?? 0m) / 100m),
                            Impint = x.Impint ?? 0m
                        }).ToList());
                }
                else
                {
                    // Base data is loaded once for the page and handed to the price calculation,
                    // which receives the fixed argument 4 together with list, currency and date.
                    var datosBase = await _preciosService.ObtenerDatosBasePreciosAsync(db, pageCodarts);
                    var preciosLista = await _preciosService.CalcularPreciosArticulosAsync(
                        db,
                        pageCodarts,
                        4,
                        filtros.ListaPrecios,
                        moneda,
                        fecha,
                        datosBase);

                    montos = catalogo.ToDictionary(
                        x => x.Codart,
                        x =>
                        {
                            var monto = preciosLista.GetValueOrDefault(x.Codart);
                            // A code missing from preciosLista gets price 0. VAT is applied as a
                            // percentage, so 200 with Iva 21 gives 242.
                            return (monto, monto * (1m + (x.Iva ?? 0m) / 100m));
                        },
                        StringComparer.OrdinalIgnoreCase);
                }

                // Stays empty when no client is given, so every item then gets discount 0 and an
                // empty StrDes.
                var descuentos = new Dictionary<string, ResultadoDescuento>(StringComparer.OrdinalIgnoreCase);

                if (filtros.Cliente.HasValue && filtros.Cliente.Value > 0)
                {
                    // Builds one tuple per catalogue row: a null Sindto becomes 0 and the last
                    // element is fixed at 1m. A client of 0 or less skips this step.
                    var descuentoInputs = catalogo
                        .Select(x => (
                            x.Codart,
                            x.Rubro,
                            x.Subrub,
                            x.Marca,
                            x.Sindto ?? 0,
                            1m))
                        .ToList();

                    descuentos = await _preciosService.CalcularDescuentosArticulosAsync(
                        db,
                        descuentoInputs,
                        filtros.Cliente.Value,
                        0);
                }

                // Reuses the full-scope dictionaries when the stock-filter branch already loaded
                // them. Otherwise only the page's codes are looked up through the cache service.
                var stockFisicoPage = stockFisTodos
                    ?? await _stockService.ObtenerStockFisicoConCacheAsync(db, pageCodarts, depositos, _cacheService);

                var stockComprometidoPage = stockComTodos
                    ?? await _stockReglasService.ObtenerStockComprometidoConCacheAsync(db, pageCodarts, deposito, _cacheService);

                foreach (var codart in pageCodarts)
                {
                    // A paged code with no catalogue row is skipped, so Items can hold fewer
                    // entries than PageSize.
                    if (!catalogoMap.TryGetValue(codart, out var articulo))
                    {
                        continue;
                    }

                    var montosItem = montos.GetValueOrDefault(codart);
                    var descuentoItem = descuentos.GetValueOrDefault(codart);
                    // Descue is treated as a percentage off both prices; for example 242 with 10
                    // gives 217.8. Stock values missing from the dictionaries read as 0.
                    var descuento = descuentoItem?.Descue ?? 0m;
                    var precioSinIva = montosItem.PrecioSinIva;
                    var precioConIva = montosItem.PrecioConIva;
                    var stockFisico = stockFisicoPage.GetValueOrDefault(codart);
                    var stockComprometido = stockComprometidoPage.GetValueOrDefault(codart);

                    response.Items.Add(new ConsultaListaPreciosItemDTO
                    {
                        CodArt = codart,
                        Descri = articulo.Descri ?? string.Empty,
                        NomSub = articulo.Nomsub ?? string.Empty,
                        NomMar = articulo.Nommar ?? string.Empty,
                        StkFis = stockFisico,
                        StkDis = stockFisico - stockComprometido,
                        Descue = descuento,
                        StrDes = descuentoItem?.Strdes ?? string.Empty,
                        PrecioSinIva = precioSinIva - (precioSinIva / 100m * descuento),
                        PrecioConIva = precioConIva - (precioConIva / 100m * descuento),
                        Observ = articulo.Observ,
                        NumImg = articulo.Numimg ?? 0,
                        NumImgSize = articulo.Numimg_Size ?? 0,
                        Moneda = articulo.Moneda
                    });
                }

                // Limpiar el change tracker tras las lecturas de solo lectura.
                db.ChangeTracker.Clear();

                // Success is left at the DTO's initial value here; only the early exits and the
                // catch set it to false.
                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al consultar la lista de precios.", ex);
                MyLogger.logger.Error(ex, "Error en ConsultaListaPreciosService.ConsultarAsync");
                return response;
            }
        }

        /// <summary>
        /// Returns null when there is no alias, the code is blank, the article does not exist, or
        /// any exception occurs; callers cannot tell these cases apart.
        /// </summary>
        public async Task<ConsultaListaPreciosArticuloListasDTO?> ObtenerPreciosListasArticuloAsync(
            string codart,
            short moneda,
            DateTime? fecha,
            short categoria = 0)
        {
            try
            {
                var alias = ObtenerAlias();
                if (string.IsNullOrEmpty(alias) || string.IsNullOrWhiteSpace(codart)) return null;
                // Trimming lets the code match exactly in the queries below, which compare with
                // ==.
                codart = codart.Trim();

                // Same defaults as ConsultarAsync: currency 0 or less becomes 1, and a missing
                // date becomes today.
                var monedaFinal = moneda <= 0 ? (short)1 : moneda;
                var fechaVig = fecha?.Date ?? DateTime.Today;

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var articulo = await db.Articulos.AsNoTracking()
                    .Where(a => a.Codigo == codart)
                    .Select(a => new
                    {
                        a.Iva,
                        a.Prelis,
                        a.Moneda,
                        a.Cosrep,
                        a.Bonifi,
                        a.Impint,
                        a.Tipcom,
                        a.Poruti,
                        a.Subrub
                    })
                    .FirstOrDefaultAsync();
                if (articulo is null) return null;

                var iva = articulo.Iva ?? 0;
                var poruti = articulo.Poruti ?? 0;
                var impint = articulo.Impint ?? 0;
                var prelis = articulo.Prelis ?? 0;
                // Cost net of Bonifi: Cosrep 100 with Bonifi 10 gives 90. This value is kept
                // separately because component percentages are based on it even when an offer
                // replaces cosrepFinal.
                var cosrepTabla = (articulo.Cosrep ?? 0) * (1 - (articulo.Bonifi ?? 0) / 100m);
                var cosrepFinal = cosrepTabla;

                // Falls back to 1 when the subrubro has no row or its Factor is null.
                var subrubroFactor = await db.Subrubros_Art
                    .AsNoTracking()
                    .Where(s => s.Numero == articulo.Subrub)
                    .Select(s => s.Factor)
                    .FirstOrDefaultAsync() ?? 1m;

                // Oferta vigente del artículo (si aplica, su precio mayorista sobreescribe cosrepFinal)
                var hoy = fechaVig;
                // Takes the highest-numbered offer whose Desde..Hasta range contains the date,
                // inclusive at both ends. No matching offer yields null.
                var cosrepOferta = await (
                    from d in db.Detoferta.AsNoTracking()
                    join o in db.Oferta.AsNoTracking() on d.Numofe equals o.Numero
                    where d.Codart == codart && o.Desde <= hoy && o.Hasta >= hoy
                    orderby o.Numero descending
                    select d.Cosrep).FirstOrDefaultAsync();

                // An offer replaces the cost and rebuilds Prelis from it with the Poruti margin.
                // For example, an offer cost of 80 with Poruti 25 gives Prelis 100.
                if (cosrepOferta.HasValue)
                {
                    cosrepFinal = cosrepOferta.Value;
                    prelis = cosrepFinal * (1m + poruti / 100m);
                }

                // Compositor: el costo de los insumos se suma al costo final del artículo
                decimal cosrepComp = 0m;
                // Components are summed only when Tipcom is 0 or null. Only components that are
                // not optional, or are flagged Sumpre, are included.
                if ((articulo.Tipcom ?? 0) == 0)
                {
                    var insumos = await db.Composicion_Art.AsNoTracking()
                        .Join(db.Articulos.AsNoTracking(), c => c.Codins, a => a.Codigo, (c, a) => new { c, a })
                        .Where(x => x.c.Codart == codart && (x.c.Opcion == false || x.c.Sumpre == true))
                        .Select(x => new
                        {
                            x.c.Cantid,
                            x.c.Porcen,
                            InsumoCosrep = x.a.Cosrep
                        })
                        .ToListAsync();

                    // Each component adds Cantid times either its own Cosrep (when Porcen is 0 or
                    // null) or Porcen percent of cosrepTabla. For example, Cantid 2, Porcen 10 and
                    // cosrepTabla 50 add 2 × 5 = 10.
                    cosrepComp = insumos.Sum(x => (x.Cantid ?? 0) *
                        ((x.Porcen ?? 0) == 0 ? x.InsumoCosrep ?? 0 : cosrepTabla / 100 * x.Porcen.Value));
                }

                // A non-zero component cost recomputes Prelis from the cost plus components, which
                // also overrides any Prelis set by an offer.
                if (cosrepComp != 0)
                {
                    prelis = (cosrepFinal + cosrepComp) * (1m + poruti / 100m);
                }

                var listasQuery = db.Listaprecios.AsNoTracking();
                // A categoria of 0 or less returns all lists.
                if (categoria > 0)
                {
                    listasQuery = listasQuery.Where(l => l.Catego == categoria);
                }

                var listas = await listasQuery
                    .OrderBy(l => l.Numero)
                    .Select(l => new { l.Numero, l.Descri, l.Factor, l.Facsub })
                    .ToListAsync();

                // Precio vigente de cada lista cargado en Precios_X_Listapre para el artículo.
                var preciosPorLista = (await db.Precios_X_Listapre
                    .AsNoTracking()
                    .Where(p => p.Codart == codart && p.Fecvig <= fechaVig)
                    .Select(p => new { p.Lista, p.Fecvig, p.Precio })
                    .ToListAsync())
                    .GroupBy(p => p.Lista)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderByDescending(p => p.Fecvig).First().Precio ?? 0m);

                // Conversión de moneda de la lista "natural" (la del artículo) a la moneda solicitada
                var monedaArticulo = articulo.Moneda;
                // Gets the rate for 1 unit so it can multiply every list's price; the conversion
                // call is skipped when the currencies are equal.
                var factorMonedaBase = monedaFinal == monedaArticulo
                    ? 1m
                    : await _preciosService.ConvertirMonedaAsync(db, 1m, monedaArticulo, monedaFinal, fechaVig);

                var dto = new ConsultaListaPreciosArticuloListasDTO
                {
                    CodArt = codart,
                    Moneda = monedaFinal
                };

                // Internal-tax amount: Impint percent of cosrepFinal, already in the target
                // currency. It is the same for every list and is added after VAT, so VAT is never
                // charged on it.
                var ajuste = cosrepFinal / 100m * impint * factorMonedaBase;

                foreach (var l in listas)
                {
                    var factor = l.Factor ?? 1m;
                    decimal preNet;

                    // Si la lista tiene precio cargado en Precios_X_Listapre, se usa tal cual.
                    // Si no, se calcula desde el precio de lista del artículo por el factor de la lista.
                    if (preciosPorLista.TryGetValue(l.Numero, out var precioNat))
                    {
                        preNet = precioNat;
                    }
                    else
                    {
                        // When Facsub is true, the subrubro factor multiplies as well. For
                        // example, factor 1.2, Prelis 100 and subrubro factor 1.1 give 132.
                        preNet = factor * prelis * (l.Facsub.GetValueOrDefault() ? subrubroFactor : 1m);
                    }

                    // VAT is added before conversion; since conversion is a plain multiplication,
                    // the order gives the same result.
                    var preIva = preNet * (1m + iva / 100m);

                    // Convertir moneda del artículo a la solicitada y sumar el impuesto interno
                    preNet = preNet * factorMonedaBase + ajuste;
                    // For example, preNet 100 with Iva 21, factorMonedaBase 2 and ajuste 5 gives a
                    // net of 205 and a VAT-inclusive price of 247.
                    preIva = preIva * factorMonedaBase + ajuste;

                    dto.Listas.Add(new ConsultaListaPreciosListaItemDTO
                    {
                        NumLis = l.Numero,
                        NomLis = l.Descri ?? l.Numero.ToString(),
                        Factor = factor,
                        PreNet = Math.Round(preNet, 4, MidpointRounding.AwayFromZero),
                        PreIva = Math.Round(preIva, 4, MidpointRounding.AwayFromZero)
                    });
                }

                return dto;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ConsultaListaPreciosService.ObtenerPreciosListasArticuloAsync");
                return null;
            }
        }

        /// <summary>
        /// Recupera el detalle de stock de un artículo para el depósito indicado.
        /// </summary>
        public async Task<NoConStockDetalleDTO?> ObtenerStockDetalleAsync(string codart, short deposito)
        {
            // No alias check is made here; only the blank-code check runs before delegating with
            // the trimmed code and the fixed arguments 0 and 1.
            if (string.IsNullOrWhiteSpace(codart))
            {
                return null;
            }

            return await _noConStockDetalleService.ConsultarAsync(codart.Trim(), deposito, 0, 1);
        }

        /// <summary>
        /// Edita la observación (texto "Catálogo WEB") de un artículo. Si la observación recibida
        /// es null o vacía, limpia el campo. NO sanitiza HTML — el llamante decide el contenido.
        /// </summary>
        public async Task<ResponseModelDTO> ActualizarObsolmedornAsync(ConsultaListaPreciosObsolmedornRequestDTO request)
        {
            var response = new ResponseModelDTO();

            try
            {
                var alias = ObtenerAlias();
                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                if (request is null || string.IsNullOrWhiteSpace(request.CodArt))
                {
                    response.Success = false;
                    response.Error = CreateParameterError("Indicá el artículo a actualizar.");
                    return response;
                }

                var codart = request.CodArt.Trim();

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Loaded with tracking, unlike the other reads, so that SaveChangesAsync writes
                // the Observ change.
                var articulo = await db.Articulos.FirstOrDefaultAsync(a => a.Codigo == codart);
                if (articulo is null)
                {
                    response.Success = false;
                    response.Error = CreateNotFoundError($"No existe el artículo {codart}.");
                    return response;
                }

                // A blank or whitespace value clears the field to null; any other value is stored
                // trimmed.
                articulo.Observ = string.IsNullOrWhiteSpace(request.Observ) ? null : request.Observ.Trim();
                // The change is committed before the log entry is written, so a logging failure
                // returns an error even though the new Observ value is already saved.
                await db.SaveChangesAsync();

                // Registro del cambio con el usuario que lo hizo.
                var httpContext = _httpContextAccessor.HttpContext;
                var userIdRaw = httpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                // A missing, unparseable, zero or negative UserId claim is logged as user 1.
                if (!short.TryParse(userIdRaw, out var usuarioNum) || usuarioNum <= 0) usuarioNum = 1;
                // The log uses the same context, so it goes to the same tenant database as the
                // update.
                await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
                    db,
                    usuarioNum,
                    $"Se modificó la observación del artículo {codart}",
                    0,
                    codart);

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("No se pudo actualizar la observación del artículo.", ex);
                MyLogger.logger.Error(ex, "Error en ConsultaListaPreciosService.ActualizarObsolmedornAsync");
                return response;
            }
        }

        #endregion API publica

        #region Precios sin excepciones

        /// <summary>
        /// Precio(s) por lista sin aplicar excepciones/descuentos.
        /// Usa el precio de lista del artículo por el factor de la lista y, si la lista
        /// lo indica, por el factor del subrubro. Convierte a la moneda destino y suma
        /// el impuesto interno.
        /// </summary>
        private async Task<Dictionary<string, (decimal PrecioSinIva, decimal PrecioConIva)>> CalcularPreciosSinExcepcionesAsync(
            SabioDbContext.SabioDbContext db,
            short numeroLista,
            short monedaDestino,
            DateTime fecha,
            List<ArticuloBaseSinExcepciones> articulos)
        {
            // Factor de la lista y si prorratea por subrubro
            var usaBase = await db.Listaprecios
                .AsNoTracking()
                .Where(l => l.Numero == numeroLista)
                .Select(l => new { l.Factor, l.Facsub })
                .FirstOrDefaultAsync();

            // A list number with no row behaves as factor 1 with Facsub false.
            var prorratea = usaBase?.Facsub == true;
            var factorArticuloBase = usaBase?.Factor ?? 1m;

            // Subrubro factors are loaded only when the list uses Facsub. A subrubro with no row,
            // or with a null Factor, counts as 1.
            var factoresSubrub = new Dictionary<short, decimal>();
            if (prorratea)
            {
                var subrubrosNecesarios = articulos.Select(a => a.Subrub).Distinct().ToList();
                factoresSubrub = await db.Subrubros_Art
                    .AsNoTracking()
                    .Where(s => subrubrosNecesarios.Contains(s.Numero))
                    .ToDictionaryAsync(s => s.Numero, s => s.Factor ?? 1m);
            }

            var resultado = new Dictionary<string, (decimal PrecioSinIva, decimal PrecioConIva)>(StringComparer.OrdinalIgnoreCase);
            // Holds one conversion rate per source currency, so ConvertirMonedaAsync runs at most
            // once per distinct article currency in the batch.
            var cacheConversion = new Dictionary<short, decimal>();

            foreach (var art in articulos)
            {
                var factor = prorratea ? factoresSubrub.GetValueOrDefault(art.Subrub, 1m) : 1m;
                var precioNatural = factorArticuloBase * art.Prelis * factor;
                var precioIvaNat = precioNatural * (1m + art.Iva / 100m);

                // Conversion de moneda, cacheada por moneda del artículo (1 llamada por moneda únicamente)
                var factorConversion = 1m;
                // When the article is already in the target currency, the factor stays 1. On a
                // cache miss, TryGetValue sets the factor to 0, and the service call then
                // overwrites it.
                if (art.Moneda != monedaDestino && !cacheConversion.TryGetValue(art.Moneda, out factorConversion))
                {
                    factorConversion = await _preciosService.ConvertirMonedaAsync(db, 1m, art.Moneda, monedaDestino, fecha);
                    cacheConversion[art.Moneda] = factorConversion;
                }

                // Internal tax is Impint percent of Cosrep net of Bonifi, converted to the target
                // currency. It is added to both prices after conversion, so VAT does not apply to
                // it.
                var impInt = art.CosrepConBonifi / 100m * art.Impint * factorConversion;

                // For example, Prelis 100 with list factor 1 and Iva 21, rate 2 and impInt 5 gives
                // (205, 247). These values are unrounded, unlike the per-list method.
                resultado[art.Codart] = (
                    precioNatural * factorConversion + impInt,
                    precioIvaNat * factorConversion + impInt);
            }

            return resultado;
        }

        #region Helpers

        /// <summary>
        /// Artículos del catálogo que cumplen los filtros: cada palabra del texto libre debe estar
        /// en el código, el código de barras o la descripción; rubro, subrubro, marca, modelo y
        /// tipo en cero o nulos no filtran.
        /// </summary>
        private static IQueryable<V_CatalogoModel> AplicarFiltros(SabioDbContext.SabioDbContext db, ConsultaListaPreciosFiltrosDTO filtros)
        {
            // Each word of SearchText adds its own Where, so all words must match (AND), while any
            // one of the three columns can hold a given word (OR). For example, "tor 12" requires
            // both TOR and 12 to appear.
            IQueryable<V_CatalogoModel> query = db.V_Catalogo.AsNoTracking();

            foreach (var termino in (filtros.SearchText ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Both the pattern and the columns are uppercased, so matching ignores letter case
                // whatever the database collation.
                var patron = $"%{termino.ToUpperInvariant()}%";
                query = query.Where(x =>
                    EF.Functions.Like(x.Codart.ToUpper(), patron) ||
                    (x.Codbar != null && EF.Functions.Like(x.Codbar.ToUpper(), patron)) ||
                    (x.Descri != null && EF.Functions.Like(x.Descri.ToUpper(), patron)));
            }

            // A null filter makes the comparison with 0 false, so null and 0 both leave the query
            // unfiltered.
            if (filtros.Rubro > 0)
                query = query.Where(x => x.Rubro == filtros.Rubro.Value);
            if (filtros.Subrubro > 0)
                query = query.Where(x => x.Subrub == filtros.Subrubro.Value);
            if (filtros.Marca > 0)
                query = query.Where(x => x.Marca == filtros.Marca.Value);
            if (filtros.Modelo > 0)
                query = query.Where(x => x.Modelo == filtros.Modelo.Value);
            if (filtros.TipoProducto > 0)
                query = query.Where(x => x.Tippro == filtros.TipoProducto.Value);

            return query;
        }

        private static bool CumpleOperadorStock(decimal stockDisponible, string operador, decimal cantidad)
        {
            // Any unrecognised operator returns true, so the stock filter then keeps every
            // article.
            return operador switch
            {
                "<" => stockDisponible < cantidad,
                ">" => stockDisponible > cantidad,
                "=" => stockDisponible == cantidad,
                "<>" => stockDisponible != cantidad,
                "<=" => stockDisponible <= cantidad,
                ">=" => stockDisponible >= cantidad,
                _ => true
            };
        }

        private string? ObtenerAlias()
        {
            // The alias is lowercased before it keys the context factory. A missing claim or
            // missing user yields null, which callers treat as unauthorized or return null.
            return _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        }
        #endregion Helpers
        #endregion Precios sin excepciones
    }
}
