/*
 * Serves three read-only lookups for the company named by the caller's "Alias" claim: family
 * types, the models and brands an article applies to, and the articles linked to an article under
 * a family type along with their physical stock. Each method takes the lowercased alias, tries the
 * cache under a key built from the alias and its arguments, and on a miss queries a per-company EF
 * Core context without tracking. Only non-empty results are stored in the cache. A missing alias
 * or any exception is logged and returned as an empty list, so callers cannot tell "no rows" from
 * a failure.
 */
using System.Data;
using System.Data.Common;
using Comunes.Models.Stock;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services;

/// <summary>
/// Servicio para operaciones con familias de artículos y aplicaciones
/// </summary>
public class FamiliasService : IFamiliasService
{
    private readonly ICacheService _cacheService;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IStockService _stockService;
    private readonly IPreciosService _preciosService;

    // Prefijos de caché para familias
    private const string CACHE_PREFIX_TIPOS = "familias:tipos:";
    /// <summary>
    /// Every key starts with a prefix and then the lowercased alias, so each company gets its own
    /// cache entries.
    /// </summary>
    private const string CACHE_PREFIX_APLICACIONES = "familias:aplicaciones:";
    private const string CACHE_PREFIX_FAMILIAS_TIPO = "familias:xtipo:";

    // Expiraciones de caché
    private static readonly TimeSpan CACHE_EXPIRATION_TIPOS = TimeSpan.FromHours(1);
    /// <summary>
    /// Family types are kept for an hour, applications for 30 minutes and family lists for 10
    /// minutes; the shortest lifetime belongs to the list that carries stock figures.
    /// </summary>
    private static readonly TimeSpan CACHE_EXPIRATION_APLICACIONES = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan CACHE_EXPIRATION_FAMILIAS_TIPO = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Constructor del servicio de familias
    /// </summary>
    public FamiliasService(
        IHttpContextAccessor httpContextAccessor,
        ICacheService cacheService,
        ISabioDbContextFactory sabioDbContextFactory,
        IStockService stockService,
        IPreciosService preciosService)
    {
        _cacheService = cacheService;
        _sabioDbContextFactory = sabioDbContextFactory;
        _contextAccessor = httpContextAccessor;
        _stockService = stockService;
        _preciosService = preciosService;
    }

    /// <summary>
    /// Consulta los tipos de familias disponibles en TIPOFAMILIAS
    /// </summary>
    public async Task<List<Comunes.Models.Stock.Tipo_Familia>> ConsultarTipoFamiliasAsync()
    {
        try
        {
            // The null-conditional chain yields null when there is no request, user or Alias
            // claim. Lowercasing makes the cache key and the context choice ignore the claim's
            // casing.
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            // Without an alias no context can be opened, so the method logs and returns an empty
            // list without touching the cache.
            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa del usuario en ConsultarTipoFamiliasAsync");
                return new List<Comunes.Models.Stock.Tipo_Familia>();
            }

            // Verificar caché
            var cacheKey = CACHE_PREFIX_TIPOS + alias;
            var cachedData = await _cacheService.GetAsync<List<Comunes.Models.Stock.Tipo_Familia>>(cacheKey);
            
            if (cachedData != null)
            {
                return cachedData;
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Bidire and Sindes are nullable booleans; only true maps to 1, and both false and
            // null map to 0.
            var result = await db.Familias_Tipo
                .AsNoTracking()
                .Select(ft => new Comunes.Models.Stock.Tipo_Familia
                {
                    NUMERO = ft.Numero,
                    NOMBRE = ft.Nombre ?? string.Empty,
                    BIDIRE = ft.Bidire == true ? (short)1 : (short)0,
                    SINDES = ft.Sindes == true ? (short)1 : (short)0
                })
                .ToListAsync();

            // Empty results are not cached, so a company with no types hits the database on every
            // call.
            if (result.Count > 0)
            {
                // Guardar en caché
                await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_TIPOS);
            }

            return result;
        }
        catch (Exception ex)
        {
            // The catch also covers cache read and write failures, which likewise end in an empty
            // list.
            Comunes.MyLogger.logger.Error(ex, "Error al consultar tipos de familias con EF Core");
            return new List<Comunes.Models.Stock.Tipo_Familia>();
        }
    }

    /// <summary>
    /// Consulta las aplicaciones (modelos y su marca) de un artículo, por ORDEN
    /// </summary>
    public async Task<List<AplicacionXArticulo>> ConsultarAplicacionesXArticuloAsync(string codArt)
    {
        try
        {
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa del usuario en ConsultarAplicacionesXArticuloAsync");
                return new List<AplicacionXArticulo>();
            }

            // For example, alias "abc" and codArt "A1" give "familias:aplicaciones:abc:A1". codArt
            // is not normalized, so "a1" and "A1" are cached separately.
            var cacheKey = CACHE_PREFIX_APLICACIONES + alias + ":" + codArt;
            var cachedData = await _cacheService.GetAsync<List<AplicacionXArticulo>>(cacheKey);
            if (cachedData != null)
            {
                return cachedData;
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // The inner join with Modelo drops applications whose model row is missing. The left
            // join with Marca keeps models without a brand, leaving NombreMarca null. The cast to
            // int? makes the key types match the nullable model brand.
            var filas = await (from ap in db.Articulos_Aplicaciones.AsNoTracking()
                               join m in db.Modelo.AsNoTracking() on ap.Modelo equals m.Numero
                               join ma in db.Marca.AsNoTracking() on m.Marca equals (int?)ma.Numero into marcas
                               from ma in marcas.DefaultIfEmpty()
                               where ap.Codart == codArt
                               orderby ap.Orden
                               select new { m.Numero, m.Nombre, m.Marca, NombreMarca = ma != null ? ma.Nombre : null, ap.Orden })
                .ToListAsync();

            // This mapping runs in memory after ToListAsync. Numbers become strings, and a missing
            // brand number or order becomes an empty string.
            var result = filas.Select(f => new AplicacionXArticulo
            {
                NUMMOD = f.Numero.ToString(),
                MODELO = f.Nombre ?? string.Empty,
                NUMMAR = f.Marca?.ToString() ?? string.Empty,
                MARCA = f.NombreMarca ?? string.Empty,
                ORDEN = f.Orden?.ToString() ?? string.Empty
            }).ToList();

            if (result.Count > 0)
            {
                await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_APLICACIONES);
            }

            return result;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error al consultar aplicaciones del artículo con EF Core");
            return new List<AplicacionXArticulo>();
        }
    }

    /// <summary>
    /// Consulta los artículos de la familia tipoFamilia del artículo codArt (FAMILIAS_ARTICULOS con
    /// ORIGEN codArt), con los datos del artículo DESTINO y su stock físico en el depósito, por ORDEN
    /// </summary>
    public async Task<List<FamiliaXTipoXArticulo>> ConsultarFamiliasXTipoXArticuloAsync(string codArt, string tipoFamilia, string depo = "1")
    {
        try
        {
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa del usuario en ConsultarFamiliasXTipoXArticuloAsync");
                return new List<FamiliaXTipoXArticulo>();
            }

            // depo is used in the key as it was passed, so "1" and "01" get separate entries even
            // though both parse to depot 1.
            var cacheKey = CACHE_PREFIX_FAMILIAS_TIPO + alias + ":" + codArt + ":" + tipoFamilia + ":" + depo;
            var cachedData = await _cacheService.GetAsync<List<FamiliaXTipoXArticulo>>(cacheKey);
            if (cachedData != null)
            {
                return cachedData;
            }

            // A non-numeric tipoFamilia is treated as type 0 instead of failing, so it usually
            // matches nothing.
            short tipo = short.TryParse(tipoFamilia, out var t) ? t : (short)0;
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // The inner join with Articulos drops links whose DESTINO is not an article. Subrubro,
            // model and brand are optional. The brand join uses null as its key when the model is
            // missing, so that row simply gets no brand.
            var filas = await (from f in db.Familias_Articulos.AsNoTracking()
                               join a in db.Articulos.AsNoTracking() on f.Destino equals a.Codigo
                               join s in db.Subrubros_Art.AsNoTracking() on a.Subrub equals s.Numero into subrubros
                               from s in subrubros.DefaultIfEmpty()
                               join m in db.Modelo.AsNoTracking() on a.Modelo equals m.Numero into modelos
                               from m in modelos.DefaultIfEmpty()
                               join ma in db.Marca.AsNoTracking() on (m != null ? m.Marca : null) equals (int?)ma.Numero into marcas
                               from ma in marcas.DefaultIfEmpty()
                               where f.Origen == codArt && f.Tipo == tipo
                               orderby f.Orden
                               select new
                               {
                                   f.Tipo, f.Orden, a.Tippro, Marca = ma != null ? ma.Nombre : null, a.Prelis,
                                   f.Origen, f.Destino, a.Descri, DescriManual = f.Descri, NomSub = s != null ? s.Nombre : null
                               })
                .ToListAsync();

            // Depósito 0 o inválido: stock de todos los depósitos.
            var depositos = short.TryParse(depo, out var d) && d > 0 ? new List<short> { d } : null;
            // Each destination article is requested once, however many links point to it. The same
            // context and cache are passed in, so stock is read within this company's database.
            // For example, depo "3" asks only for depot 3.
            var stock = await _stockService.ObtenerStockFisicoConCacheAsync(
                db, filas.Select(f => f.Destino).Distinct().ToList(), depositos, _cacheService);

            // PRELIS and PRECIO both take the article's list price, or 0 when it has none.
            var result = filas.Select(f => new FamiliaXTipoXArticulo
            {
                TIPO = f.Tipo.ToString(),
                ORDEN = f.Orden.ToString(),
                TIPPRO = f.Tippro.ToString(),
                MARCA = f.Marca ?? string.Empty,
                PRELIS = f.Prelis ?? 0m,
                PRECIO = f.Prelis ?? 0m,
                ORIGEN = f.Origen,
                DESTINO = f.Destino,
                DESCRI = f.Descri ?? string.Empty,
                DESCRIMANUAL = f.DescriManual ?? string.Empty,
                NOMSUB = f.NomSub ?? string.Empty,
                STKDIS = (stock.TryGetValue(f.Destino, out var disponible) ? disponible : 0m)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture)
            }).ToList();

            // As in the other lookups, an empty list is not cached, so the next call queries
            // again.
            if (result.Count > 0)
            {
                await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_FAMILIAS_TIPO);
            }

            return result;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error al consultar familias por tipo del artículo con EF Core");
            return new List<FamiliaXTipoXArticulo>();
        }
    }
}
