/*
 * Builds the option lists that feed the filter screens for articles, element queries and stock
 * movement queries, separately for each company. Each public method reads the Alias claim of the
 * current user and uses it twice: to open that company's database through the context factory, and
 * as part of the cache key, so companies never share an entry. On a cache miss, the delegate
 * creates a context, runs the static loaders one after another and keeps the result for ten
 * minutes. The element query also checks a permission outside the cache and adds valuation options
 * built in memory. Without an alias, each method logs an error and returns an empty DTO without
 * touching the cache or the database.
 */
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.ConsultaElementos;
using QuataTia.DTOs.Stock.ConsultaMovStock;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio que carga y cachea las listas de opciones para los filtros de Artículos,
    /// Consulta de Elementos y Consulta de Movimientos de Stock.
    /// Cada método identifica la empresa por el claim Alias del usuario.
    /// </summary>
    public class FiltrosArticulosService : IFiltrosArticulosService
    {
        #region CAMPOS

        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly ICacheService _cacheService;
        private readonly ISistemaConfigService _sistemaConfigService;
        /// <summary>
        /// Lifetime passed to all three GetOrCreateAsync calls, so a change to a lookup table may
        /// not appear in these lists until the entry is rebuilt.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

        #endregion

        #region CONSTRUCTOR

        public FiltrosArticulosService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, ICacheService cacheService, ISistemaConfigService sistemaConfigService)
        {
            _contextAccessor      = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _cacheService         = cacheService;
            _sistemaConfigService = sistemaConfigService;
        }

        #endregion

        #region ARTÍCULOS (ABM)

        /// <summary>Carga (o recupera del caché) los lookups de Artículos.</summary>
        public async Task<FiltrosArticulosConfigDTO> ObtenerFiltrosArticulosAsync()
        {
            // The null-conditional chain turns a missing HttpContext, user or Alias claim into
            // null. Lowercasing makes aliases that differ only in case map to the same cache key
            // and the same database.
            string? alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            // With no alias there is no database to pick, so the empty DTO is returned directly
            // and nothing is cached.
            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerFiltrosArticulosAsync");
                return new FiltrosArticulosConfigDTO();
            }

            // The alias must stay in the key, otherwise one company's lists would be served to
            // another.
            string cacheKey = $"filtros_articulos_abm_{alias}";

            // The delegate runs only on a miss. The context is created inside it and disposed when
            // it returns, so it lives only for this load. The loaders are awaited in sequence
            // because a single EF Core DbContext does not support concurrent queries.
            FiltrosArticulosConfigDTO resultado = await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () =>
                {
                    using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                    // Sub-rubros and models carry their parent number (Rubro, Marca), unlike the
                    // other lists, which hold only number and name.
                    return new FiltrosArticulosConfigDTO
                    {
                        Rubros    = await CargarRubrosAsync(db),
                        SubRubros = await CargarSubRubrosAsync(db),
                        Marcas    = await CargarMarcasAsync(db),
                        Modelos   = await CargarModelosAsync(db),
                        TiposProducto = await CargarTiposProductoAsync(db)
                    };
                },
                CacheDuration);

            return resultado;
        }

        #endregion

        #region CONSULTA DE ELEMENTOS

        /// <summary>Carga los lookups maestros para Consulta de Elementos con valuación dinámica según permisos del usuario.</summary>
        public async Task<ConsultaElementosLookupsDTO> ObtenerLookupsConsultaElementosAsync(bool conStkReal = false)
        {
            // Same alias rule as the article filters: read from the claim, null-safe and
            // lowercased.
            string? alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerLookupsConsultaElementosAsync");
                return new ConsultaElementosLookupsDTO();
            }

            // Los maestros se cachean; VERSTKVALU se consulta en cada petición para respetar cambios de permiso sin invalidar el caché.
            string cacheKey = $"lookups_consulta_elementos_{alias}";

            // The cached object holds only the master lists. OpcionesValuacion is left unset here
            // because it depends on the user's permission, not on the company.
            ConsultaElementosLookupsDTO maestros = await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () =>
                {
                    using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                    return new ConsultaElementosLookupsDTO
                    {
                        Rubros        = await CargarRubrosAsync(db),
                        SubRubros     = await CargarSubRubrosAsync(db),
                        Marcas        = await CargarMarcasAsync(db),
                        Modelos       = await CargarModelosAsync(db),
                        TiposProducto = await CargarTiposProductoAsync(db),
                        Depositos     = await CargarDepositosAsync(db),
                        Monedas       = await CargarMonedasAsync(db),
                        ListasPrecios = await CargarListasPreciosAsync(db),
                        Ubicaciones   = await CargarUbicacionesAsync(db)
                    };
                },
                CacheDuration);

            // Runs on every call, even on a cache hit. If the result has no VERSTKVALU entry,
            // valuation is treated as not allowed.
            var resultadoPermisos = await _sistemaConfigService.CheckPermisosAsync(alias, new[] { "VERSTKVALU" });
            bool puedeValuar = resultadoPermisos.GetValueOrDefault("VERSTKVALU", false);

            // A new DTO is built instead of assigning OpcionesValuacion on maestros, so per-user
            // data is never written into the value returned by the cache. The master lists
            // themselves are passed by reference.
            return new ConsultaElementosLookupsDTO
            {
                Rubros           = maestros.Rubros,
                SubRubros        = maestros.SubRubros,
                Marcas           = maestros.Marcas,
                Modelos          = maestros.Modelos,
                TiposProducto    = maestros.TiposProducto,
                Depositos        = maestros.Depositos,
                Monedas          = maestros.Monedas,
                ListasPrecios    = maestros.ListasPrecios,
                Ubicaciones      = maestros.Ubicaciones,
                OpcionesValuacion = ConstruirOpcionesValuacion(puedeValuar, conStkReal)
            };
        }

        #endregion

        #region CONSULTA MOV. DE STOCK

        /// <summary>Carga los lookups maestros para Consulta de Movimientos de Stock.</summary>
        public async Task<ConsultaMovStockLookupsDTO> ObtenerLookupsConsultaMovStockAsync()
        {
            string? alias = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            if (string.IsNullOrEmpty(alias))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerLookupsConsultaMovStockAsync");
                return new ConsultaMovStockLookupsDTO();
            }

            // Has its own key per alias, separate from the element query entry, even though depots
            // and locations come from the same tables.
            string cacheKey = $"lookups_consulta_mov_stock_v2_{alias}";

            ConsultaMovStockLookupsDTO resultado = await _cacheService.GetOrCreateAsync(
                cacheKey,
                async () =>
                {
                    using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
                    // UbicacionesDeposito reads the same Ubicaciones_Art table as Ubicaciones but
                    // also keeps Deposi as Deposito, so each location can be tied to its depot.
                    // This query is written inline rather than through a helper.
                    return new ConsultaMovStockLookupsDTO
                    {
                        Depositos           = await CargarDepositosAsync(db),
                        Ubicaciones         = await CargarUbicacionesAsync(db),
                        UbicacionesDeposito = await db.Ubicaciones_Art.AsNoTracking()
                            .OrderBy(u => u.Nombre)
                            .Select(u => new MovStockUbicacionDTO
                            {
                                Numero = u.Numero,
                                Nombre = u.Nombre ?? string.Empty,
                                Deposito = u.Deposi
                            })
                            .ToListAsync()
                    };
                },
                CacheDuration);

            return resultado;
        }

        #endregion

        #region HELPERS GENÉRICOS

        /// <summary>
        /// Option 0 is always present. The remaining options depend on the flags: with puedeValuar
        /// false the result is just [0]; with puedeValuar true and conStkReal false it is 0–5, six
        /// entries; with both true it is 0–10, eleven entries. conStkReal has no effect without the
        /// permission.
        /// </summary>
        private static List<FiltroOpcionDTO> ConstruirOpcionesValuacion(bool puedeValuar, bool conStkReal)
        {
            List<FiltroOpcionDTO> opciones = new()
            {
                new FiltroOpcionDTO { Numero = 0, Nombre = "Sin Valuar" }
            };

            if (!puedeValuar) return opciones;

            opciones.Add(new FiltroOpcionDTO { Numero = 1, Nombre = "Stk.Físico a Costo de Reposición" });
            opciones.Add(new FiltroOpcionDTO { Numero = 2, Nombre = "Stk.Físico a Costo Última Compra" });
            opciones.Add(new FiltroOpcionDTO { Numero = 3, Nombre = "Stk.Físico a Costo Promedio Ponderado" });
            opciones.Add(new FiltroOpcionDTO { Numero = 4, Nombre = "Stk.Físico a Precio de Venta" });
            opciones.Add(new FiltroOpcionDTO { Numero = 5, Nombre = "Stk.Físico a Precio de Lista" });

            if (conStkReal)
            {
                opciones.Add(new FiltroOpcionDTO { Numero = 6, Nombre = "Stk.Real a Costo de Reposición" });
                opciones.Add(new FiltroOpcionDTO { Numero = 7, Nombre = "Stk.Real a Costo Última Compra" });
                opciones.Add(new FiltroOpcionDTO { Numero = 8, Nombre = "Stk.Real a Costo Promedio Ponderado" });
                opciones.Add(new FiltroOpcionDTO { Numero = 9, Nombre = "Stk.Real a Precio de Venta" });
                opciones.Add(new FiltroOpcionDTO { Numero = 10, Nombre = "Stk.Real a Precio de Lista" });
            }

            return opciones;
        }

        /// <summary>
        /// Sorted by name. A null name becomes an empty string in the projection, which EF Core
        /// translates into the SQL query.
        /// </summary>
        private static async Task<List<FiltroOpcionDTO>> CargarDepositosAsync(SabioDbContext.SabioDbContext db)
            => await db.Depositos.AsNoTracking()
                .OrderBy(d => d.Nombre)
                .Select(d => new FiltroOpcionDTO { Numero = d.Numero, Nombre = d.Nombre ?? string.Empty })
                .ToListAsync();

        /// <summary>
        /// Currencies are ordered by number rather than name, and Nombre is projected without a
        /// fallback.
        /// </summary>
        private static async Task<List<FiltroOpcionDTO>> CargarMonedasAsync(SabioDbContext.SabioDbContext db)
            => await db.Monedas.AsNoTracking()
                .OrderBy(m => m.Numero)
                .Select(m => new FiltroOpcionDTO { Numero = m.Numero, Nombre = m.Nombre })
                .ToListAsync();

        /// <summary>
        /// Price lists use Descri as the label and are ordered by number.
        /// </summary>
        private static async Task<List<FiltroOpcionDTO>> CargarListasPreciosAsync(SabioDbContext.SabioDbContext db)
            => await db.Listaprecios.AsNoTracking()
                .OrderBy(l => l.Numero)
                .Select(l => new FiltroOpcionDTO { Numero = l.Numero, Nombre = l.Descri ?? string.Empty })
                .ToListAsync();

        /// <summary>
        /// A flat list of locations without their depot, reused by both the element query and the
        /// stock movement query.
        /// </summary>
        private static async Task<List<FiltroOpcionDTO>> CargarUbicacionesAsync(SabioDbContext.SabioDbContext db)
            => await db.Ubicaciones_Art.AsNoTracking()
                .OrderBy(u => u.Nombre)
                .Select(u => new FiltroOpcionDTO { Numero = u.Numero, Nombre = u.Nombre ?? string.Empty })
                .ToListAsync();

        /// <summary>
        /// Rubros sorted by name, with null names mapped to empty strings.
        /// </summary>
        private static async Task<List<FiltroOpcionDTO>> CargarRubrosAsync(SabioDbContext.SabioDbContext db)
            => await db.Rubros_Art.AsNoTracking()
                .OrderBy(r => r.Nombre)
                .Select(r => new FiltroOpcionDTO { Numero = r.Numero, Nombre = r.Nombre ?? string.Empty })
                .ToListAsync();

        /// <summary>
        /// Each sub-rubro keeps its Rubro number next to the number and name.
        /// </summary>
        private static async Task<List<FiltroSubRubroOpcionDTO>> CargarSubRubrosAsync(SabioDbContext.SabioDbContext db)
            => await db.Subrubros_Art.AsNoTracking()
                .OrderBy(s => s.Nombre)
                .Select(s => new FiltroSubRubroOpcionDTO { Numero = s.Numero, Nombre = s.Nombre ?? string.Empty, Rubro = s.Rubro })
                .ToListAsync();

        /// <summary>
        /// Brands sorted by name, with null names mapped to empty strings.
        /// </summary>
        private static async Task<List<FiltroOpcionDTO>> CargarMarcasAsync(SabioDbContext.SabioDbContext db)
            => await db.Marca.AsNoTracking()
                .OrderBy(m => m.Nombre)
                .Select(m => new FiltroOpcionDTO { Numero = m.Numero, Nombre = m.Nombre ?? string.Empty })
                .ToListAsync();

        /// <summary>
        /// Each model keeps its Marca number, in the same way sub-rubros keep their Rubro.
        /// </summary>
        private static async Task<List<FiltroModeloOpcionDTO>> CargarModelosAsync(SabioDbContext.SabioDbContext db)
            => await db.Modelo.AsNoTracking()
                .OrderBy(m => m.Nombre)
                .Select(m => new FiltroModeloOpcionDTO
                {
                    Numero = m.Numero,
                    Nombre = m.Nombre ?? string.Empty,
                    Marca  = m.Marca
                })
                .ToListAsync();

        /// <summary>
        /// Product types sorted by name, with null names mapped to empty strings. This list is used
        /// by both the article filters and the element query.
        /// </summary>
        private static async Task<List<FiltroOpcionDTO>> CargarTiposProductoAsync(SabioDbContext.SabioDbContext db)
            => await db.Tipo_Producto.AsNoTracking()
                .OrderBy(t => t.Nombre)
                .Select(t => new FiltroOpcionDTO { Numero = t.Numero, Nombre = t.Nombre ?? string.Empty })
                .ToListAsync();

        #endregion
    }
}
