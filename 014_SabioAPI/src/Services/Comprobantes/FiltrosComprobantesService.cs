/*
 * Builds the option lists for a receipt-query filter screen, reading from the company database
 * that a lower-cased alias selects. The main method takes the alias from its argument or from the
 * current user's "Alias" claim. It then reads fourteen lookup tables through a context from the
 * factory and caches that result for ten minutes under a key holding the alias. After the cache
 * step it adds per-user permission flags and WMS state codes from system configuration. Two
 * smaller methods list drivers or vehicles, optionally narrowed to one transport, and return an
 * empty list when the alias is missing or the query throws.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes;

public class FiltrosComprobantesService : IFiltrosComprobantesService
{
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ICacheService _cacheService;
    private readonly ISistemaConfigService _sistemaConfigService;
    /// <summary>
    /// Passed as an absolute expiration, so a cached lookup set is rebuilt at most ten minutes
    /// after it was created, however often it is read.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    public FiltrosComprobantesService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ICacheService cacheService,
        ISistemaConfigService sistemaConfigService)
    {
        _contextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _cacheService = cacheService;
        _sistemaConfigService = sistemaConfigService;
    }

    /// <summary>
    /// A non-blank aliasEmpresa takes precedence over the claim. Both are lower-cased, so "Emp1"
    /// and "emp1" share one cache entry and open the same database.
    /// </summary>
    public async Task<ConsultaComprobantesLookupsDTO> ObtenerLookupsConsultaComprobantesAsync(string? aliasEmpresa = null)
    {
        var alias = string.IsNullOrWhiteSpace(aliasEmpresa)
            ? _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower()
            : aliasEmpresa.ToLower();

        // Reached when the argument is blank and there is no HttpContext, user or Alias claim. The
        // caller then gets an empty DTO instead of an exception.
        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerLookupsConsultaComprobantesAsync");
            return new ConsultaComprobantesLookupsDTO();
        }

        // The key embeds the alias so each company keeps its own cached lists.
        var cacheKey = $"lookups_consulta_comprobantes_v2_{alias}";

        // The delegate runs only on a cache miss. Its queries are awaited one after another on a
        // single context, because a DbContext does not allow concurrent operations.
        var lookups = await _cacheService.GetOrCreateAsync(
            cacheKey,
            async () =>
            {
                // Disposed when the delegate finishes, after every query below has been awaited.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var lookups = new ConsultaComprobantesLookupsDTO();

                lookups.Tipos = await db.Tipocom
                    .AsNoTracking()
                    .OrderBy(t => t.Nombre)
                    .Select(t => new FiltroOpcionDTO
                    {
                        Numero = (int)t.Numero,
                        Nombre = t.Nombre
                    })
                    .ToListAsync();

                // A null Tabla becomes an empty string. ComprometeStock treats a null Cprstk as 0
                // and is true only for positive values: Cprstk 1 gives true, while null, 0 or -1
                // give false.
                lookups.Comprobantes = await db.Comprobantes
                    .AsNoTracking()
                    .OrderBy(c => c.Descri)
                    .Select(c => new FiltroComprobanteOpcionDTO
                    {
                        Codigo = c.Codigo,
                        Nombre = c.Descri,
                        Tipcom = c.Tipo,
                        Tabla = c.Tabla ?? "",
                        ComprometeStock = (c.Cprstk ?? (short)0) > 0
                    })
                    .ToListAsync();

                lookups.Estados = await db.Estadosnocon
                    .AsNoTracking()
                    .OrderBy(e => e.Nombre)
                    .Select(e => new FiltroOpcionDTO
                    {
                        Numero = e.Numero,
                        Nombre = e.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                lookups.Depositos = await db.Depositos
                    .AsNoTracking()
                    .OrderBy(d => d.Nombre)
                    .Select(d => new FiltroOpcionDTO
                    {
                        Numero = d.Numero,
                        Nombre = d.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                lookups.UnidadesNegocio = await db.Unidadnegocio
                    .AsNoTracking()
                    .OrderBy(u => u.Nombre)
                    .Select(u => new FiltroOpcionDTO
                    {
                        Numero = u.Numero,
                        Nombre = u.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                // Currencies are the only list ordered by Numero rather than by name.
                lookups.Monedas = await db.Monedas
                    .AsNoTracking()
                    .OrderBy(m => m.Numero)
                    .Select(m => new FiltroOpcionDTO
                    {
                        Numero = m.Numero,
                        Nombre = m.Nombre
                    })
                    .ToListAsync();

                lookups.FormasPago = await db.Forpagos
                    .AsNoTracking()
                    .OrderBy(f => f.Nombre)
                    .Select(f => new FiltroOpcionDTO
                    {
                        Numero = f.Numero,
                        Nombre = f.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                lookups.Vendedores = await db.Vendedores
                    .AsNoTracking()
                    .OrderBy(v => v.Nombre)
                    .Select(v => new FiltroOpcionDTO
                    {
                        Numero = v.Numero,
                        Nombre = v.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                lookups.Sucursales = await db.Sucursales
                    .AsNoTracking()
                    .OrderBy(s => s.Nombre)
                    .Select(s => new FiltroOpcionDTO
                    {
                        Numero = s.Numero,
                        Nombre = s.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                // Under EF Core's default null semantics, "Deshab != true" keeps rows where Deshab
                // is false or null and drops only rows explicitly marked true.
                lookups.CentrosCosto = await db.Centros_Costo
                    .AsNoTracking()
                    .Where(c => c.Deshab != true)
                    .OrderBy(c => c.Nombre)
                    .Select(c => new FiltroOpcionDTO
                    {
                        Numero = c.Numero,
                        Nombre = c.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                lookups.Categorias = await db.Categorias
                    .AsNoTracking()
                    .OrderBy(c => c.Nombre)
                    .Select(c => new FiltroOpcionDTO
                    {
                        Numero = c.Numero,
                        Nombre = c.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                lookups.Actividades = await db.Actividades
                    .AsNoTracking()
                    .OrderBy(a => a.Nombre)
                    .Select(a => new FiltroOpcionDTO
                    {
                        Numero = a.Numero,
                        Nombre = a.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                lookups.Provincias = await db.Provincias
                    .AsNoTracking()
                    .OrderBy(p => p.Nombre)
                    .Select(p => new FiltroOpcionDTO
                    {
                        Numero = p.Numero,
                        Nombre = p.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                // The option number for a transport comes from its Cuenta column, not from a
                // Numero column.
                lookups.Transportes = await db.Transportes
                    .AsNoTracking()
                    .OrderBy(t => t.Nombre)
                    .Select(t => new FiltroOpcionDTO
                    {
                        Numero = t.Cuenta,
                        Nombre = t.Nombre ?? string.Empty
                    })
                    .ToListAsync();

                return lookups;
            },
            absoluteExpiration: CacheDuration);

        // Verificar permiso sin cachear (cada usuario puede tener permisos distintos)
        lookups.PuedeCambiarSucursal = await _sistemaConfigService.TienePermisoAsync(alias, "CAMBIASUCU");

        // Read on every call, outside the cached delegate, so parameter values here are not held
        // by the ten-minute lookup cache.
        var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
        // True only when the CONTAPRESU parameter exists, its Boole1 is exactly true (null counts
        // as false) and the user holds the CONTAPRESU permission. The && chain skips the
        // permission call when either earlier test fails.
        lookups.ContabilidadPresupuestaria = parametros.TryGetValue("CONTAPRESU", out var paramContaPresu)
            && paramContaPresu.Boole1 == true
            && await _sistemaConfigService.TienePermisoAsync(alias, "CONTAPRESU");

        // When ESTADOSWMS is absent, EstadosWms keeps whatever value the DTO already had. When
        // present, its four states come from two numeric and two text fields of the same parameter
        // row, each passed through FuncionesComunes.NNInt16.
        if (parametros.TryGetValue("ESTADOSWMS", out var paramWms))
        {
            lookups.EstadosWms = new ConsultaComprobantesEstadosWmsDTO
            {
                PedidoConfirmado = FuncionesComunes.NNInt16(paramWms.Numer1),
                EnPreparacion = FuncionesComunes.NNInt16(paramWms.Numer2),
                YaPreparado = FuncionesComunes.NNInt16(paramWms.Texto1),
                YaControlado = FuncionesComunes.NNInt16(paramWms.Texto2)
            };
        }

        return lookups;
    }

    /// <summary>
    /// Unlike the lookup method, the alias comes only from the claim, with no override argument. A
    /// transporte of zero or less returns every driver, ordered by name.
    /// </summary>
    public async Task<List<FiltroOpcionDTO>> ObtenerChoferesPorTransporteAsync(int transporte)
    {
        var alias = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        if (string.IsNullOrEmpty(alias))
            return new List<FiltroOpcionDTO>();

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var query = db.Choferes.AsNoTracking();

            if (transporte > 0)
            {
                // The Any subquery is translated into a correlated EXISTS on the same context. For
                // example, transporte 5 keeps a driver only if some Choxtra row has Numtra 5 and
                // Numcho equal to that driver's Numero.
                query = query.Where(c =>
                    db.Choxtra.Any(x => x.Numtra == transporte && x.Numcho == c.Numero));
            }

            return await query
                .OrderBy(c => c.Nombre)
                .Select(c => new FiltroOpcionDTO
                {
                    Numero = c.Numero,
                    Nombre = c.Nombre ?? string.Empty
                })
                .ToListAsync();
        }
        catch (Exception ex)
        {
            // Errors are logged and turned into an empty list, so callers cannot tell a failure
            // apart from a transport that has no drivers.
            MyLogger.logger.Error(ex, "FiltrosComprobantesService.ObtenerChoferesPorTransporteAsync");
            return new List<FiltroOpcionDTO>();
        }
    }

    /// <summary>
    /// Mirrors the driver lookup for vehicles: the link table is Vehxtra, matched on Numtra and
    /// Numveh, and Descri serves as both sort key and display name. A transporte of zero or less
    /// returns all vehicles.
    /// </summary>
    public async Task<List<FiltroOpcionDTO>> ObtenerVehiculosPorTransporteAsync(int transporte)
    {
        var alias = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
        if (string.IsNullOrEmpty(alias))
            return new List<FiltroOpcionDTO>();

        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            var query = db.Vehiculos.AsNoTracking();

            if (transporte > 0)
            {
                query = query.Where(v =>
                    db.Vehxtra.Any(x => x.Numtra == transporte && x.Numveh == v.Numero));
            }

            return await query
                .OrderBy(v => v.Descri)
                .Select(v => new FiltroOpcionDTO
                {
                    Numero = v.Numero,
                    Nombre = v.Descri ?? string.Empty
                })
                .ToListAsync();
        }
        catch (Exception ex)
        {
            // As with drivers, an error is logged and the caller receives an empty list instead of
            // an exception.
            MyLogger.logger.Error(ex, "FiltrosComprobantesService.ObtenerVehiculosPorTransporteAsync");
            return new List<FiltroOpcionDTO>();
        }
    }
}
