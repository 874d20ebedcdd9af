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
    private const string CACHE_PREFIX_APLICACIONES = "familias:aplicaciones:";
    private const string CACHE_PREFIX_FAMILIAS_TIPO = "familias:xtipo:";

    // Expiraciones de caché
    private static readonly TimeSpan CACHE_EXPIRATION_TIPOS = TimeSpan.FromHours(1);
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
            // The company alias comes from the signed-in user's "Alias" claim and is lower-cased,
            // so cache keys and the database choice do not depend on its case.
            var alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            // With no alias there is no database to open; an empty list is returned instead of an
            // error, so callers cannot tell this apart from a company with no types.
            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa del usuario en ConsultarTipoFamiliasAsync");
                return new List<Comunes.Models.Stock.Tipo_Familia>();
            }

            // Verificar caché
            var cacheKey = CACHE_PREFIX_TIPOS + alias;
            // A cache hit returns the cached list for up to one hour, so changes to the family
            // types table may not show until the entry expires.
            var cachedData = await _cacheService.GetAsync<List<Comunes.Models.Stock.Tipo_Familia>>(cacheKey);
            
            if (cachedData != null)
            {
                return cachedData;
            }

            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Nullable flags map to 1 only when true; null and false both become 0, and a null
            // name becomes an empty string.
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

            // An empty result is not cached, so a company with no types queries the database on
            // every call.
            if (result.Count > 0)
            {
                // Guardar en caché
                await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_TIPOS);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including in the cache service, is logged and turned into an empty list
            // rather than thrown.
            Comunes.MyLogger.logger.Error(ex, "Error al consultar tipos de familias con EF Core");
            return new List<Comunes.Models.Stock.Tipo_Familia>();
        }
    }
}
