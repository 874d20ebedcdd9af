/*
 * Builds the catalog filter options (categories, subcategories, brands, models, product types,
 * discount types and attribute options) for the company named by the caller's "Alias" claim. Each
 * request flag turns one database query on or off, and together they form one cache key. On a
 * cache miss, a per-company database context runs only the selected loaders and fills one DTO.
 * Most loaders return only values that some web-visible article uses. An article is web-visible
 * when Vtaweb is true and Perfil is 1 or 4.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using System.Linq.Expressions;
using System.Security.Claims;

namespace SabioAPI.Services;

public class FiltrosCatalogoService : IFiltrosCatalogoService
{
    /// <summary>
    /// The request context supplies the company alias, the factory opens that company's database,
    /// and the cache stores each finished DTO.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ICacheService _cacheService;

    public FiltrosCatalogoService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, ICacheService cacheService)
    {
        _contextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _cacheService = cacheService;
    }

    // TTL de 10 minutos para el catálogo: cambia muy rara vez (solo en altas/bajas de maestros).
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    public async Task<FiltrosCatalogoConfigDTO> ObtenerFiltrosCatalogoAsync(
        bool rubros = true, bool subrubros = true, bool marcas = true,
        bool modelos = false, bool tiposProducto = false, bool tiposDescuento = false,
        int enGrupo = 0, int numAtributo = 0)
    {
        // Identificar la empresa por alias
        string? alias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        // If the claim is missing or empty, an empty DTO is returned and nothing is cached or
        // queried.
        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerFiltrosCatalogoAsync");
            return new FiltrosCatalogoConfigDTO();
        }

        // Clave de caché: alias + flags + parámetros.
        string cacheKey = "filtros_cat_aptoweb_art_" + alias +
            "_R" + B(rubros) + "S" + B(subrubros) + "M" + B(marcas) + "m" + B(modelos) + "t" + B(tiposProducto) + "d" + B(tiposDescuento) +
            "_e" + enGrupo + "_a" + numAtributo;
        // The key encodes the lowercased alias, every flag and both integers. For example, alias
        // "demo" with the defaults gives "filtros_cat_aptoweb_art_demo_R1S1M1m0t0d0_e0_a0". Each
        // distinct combination gets its own entry for ten minutes, so enGrupo and numAtributo
        // split entries even when their loaders are skipped.
        return await _cacheService.GetOrCreateAsync(cacheKey, async () =>
        {
            // The context is created only on a cache miss and is disposed when this delegate
            // finishes. The awaits run one after another on the same context.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var result = new FiltrosCatalogoConfigDTO();

            if (rubros)
                result.Rubros = await CargarRubrosAsync(db);
            if (subrubros)
                result.SubRubros = await CargarSubRubrosAsync(db);
            if (marcas)
                result.Marcas = await CargarMarcasAsync(db);
            if (modelos)
                result.Modelos = await CargarModelosAsync(db);
            if (tiposProducto)
                result.TiposProducto = await CargarTiposProductoAsync(db);
            if (tiposDescuento)
                result.TiposDescuento = await CargarTiposDescuentoAsync(db, enGrupo);
            // A zero or negative attribute number skips the attribute lookup, and OpcionesAtributo
            // keeps its default.
            if (numAtributo > 0)
                result.OpcionesAtributo = await CargarOpcionesAtributoAsync(db, numAtributo);

            return result;
        }, CacheDuration);
    }

    /// <summary>
    /// Turns a flag into 1 or 0 for the cache key, so true, false, true becomes "1", "0", "1".
    /// </summary>
    private static int B(bool v) => v ? 1 : 0;

    // Solo valores usados por artículos visibles en la web: Vtaweb=true y (Perfil=1 o Perfil=4).
    private static async Task<List<FiltroOpcionDTO>> CargarRubrosAsync(SabioDbContext.SabioDbContext db)
    {
        // A category is kept only when a visible article's Subrub matches a subcategory whose
        // Rubro is this category. Comparing with == true also drops articles whose Vtaweb is null.
        return await db.Rubros_Art.AsNoTracking()
            .Where(r => db.Articulos.Any(a =>
                a.Vtaweb == true && (a.Perfil == 1 || a.Perfil == 4) &&
                db.Subrubros_Art.Any(s => s.Numero == a.Subrub && s.Rubro == r.Numero)))
            .OrderBy(r => r.Nombre)
            .Select(r => new FiltroOpcionDTO { Numero = r.Numero, Nombre = r.Nombre ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroSubRubroOpcionDTO>> CargarSubRubrosAsync(SabioDbContext.SabioDbContext db)
    {
        // The parent Rubro is returned with each subcategory so callers can nest subcategories
        // under the categories above.
        return await db.Subrubros_Art.AsNoTracking()
            .Where(s => db.Articulos.Any(a =>
                a.Vtaweb == true && (a.Perfil == 1 || a.Perfil == 4) &&
                a.Subrub == s.Numero))
            .OrderBy(s => s.Nombre)
            .Select(s => new FiltroSubRubroOpcionDTO
            {
                Numero = s.Numero,
                Nombre = s.Nombre ?? string.Empty,
                Rubro = s.Rubro
            })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarMarcasAsync(SabioDbContext.SabioDbContext db)
    {
        // A brand needs its own Vtaweb flag set to true. It is linked to visible articles only
        // through their model's Marca, so an article without a matching model does not make its
        // brand appear.
        return await db.Marca.AsNoTracking()
            .Where(m => m.Vtaweb == true && db.Articulos.Any(a =>
                a.Vtaweb == true && (a.Perfil == 1 || a.Perfil == 4) &&
                db.Modelo.Any(mo =>
                    mo.Numero == a.Modelo &&
                    mo.Marca == m.Numero)))
            .OrderBy(m => m.Nombre)
            .Select(m => new FiltroOpcionDTO { Numero = m.Numero, Nombre = m.Nombre ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroModeloOpcionDTO>> CargarModelosAsync(SabioDbContext.SabioDbContext db)
    {
        // Each model carries its Marca so it can be grouped under the brand list.
        return await db.Modelo.AsNoTracking()
            .Where(m => db.Articulos.Any(a =>
                a.Vtaweb == true && (a.Perfil == 1 || a.Perfil == 4) &&
                a.Modelo == m.Numero))
            .OrderBy(m => m.Nombre)
            .Select(m => new FiltroModeloOpcionDTO { Numero = m.Numero, Nombre = m.Nombre ?? string.Empty, Marca = m.Marca })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarTiposProductoAsync(SabioDbContext.SabioDbContext db)
    {
        // Product types are matched on the article's Tippro field.
        return await db.Tipo_Producto.AsNoTracking()
            .Where(t => db.Articulos.Any(a =>
                a.Vtaweb == true && (a.Perfil == 1 || a.Perfil == 4) &&
                a.Tippro == t.Numero))
            .OrderBy(t => t.Nombre)
            .Select(t => new FiltroOpcionDTO { Numero = t.Numero, Nombre = t.Nombre ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarOpcionesAtributoAsync(SabioDbContext.SabioDbContext db, int numAtributo)
    {
        // Unlike the other lists, attribute options are not checked against visible articles.
        // Every option of the requested attribute is returned, sorted by its Valor text.
        return await db.Atributos_Opciones.AsNoTracking()
            .Where(ao => ao.Atributo == numAtributo)
            .OrderBy(ao => ao.Valor)
            .Select(ao => new FiltroOpcionDTO { Numero = ao.Numero, Nombre = ao.Valor ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroTipoDescuentoOpcionDTO>> CargarTiposDescuentoAsync(SabioDbContext.SabioDbContext db, int enGrupo)
    {
        // Si es promoción de grupo, muestra solo los que pueden aplicar a grupos; sino los que no.
        var query = db.Tipos_Descuentos.AsNoTracking().Where(t => t.Desact != true);
        // Any non-zero enGrupo selects group discount types. Zero selects the rest, including
        // types whose Engrupo is null. The earlier Desact != true filter keeps rows where Desact
        // is null.
        if (enGrupo == 0)
            query = query.Where(t => t.Engrupo != true);
        else
            query = query.Where(t => t.Engrupo == true);

        return await query
            .OrderBy(t => t.Nombre)
            .Select(t => new FiltroTipoDescuentoOpcionDTO
            {
                Numero = t.Numero,
                Nombre = t.Nombre ?? string.Empty,
                Engrupo = t.Engrupo ?? false,
                Color = t.Color
            })
            .ToListAsync();
    }
}
