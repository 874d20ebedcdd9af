/*
 * Builds the option lists that feed the delivery-route filter screens, with one result set per
 * company. Each public method reads the company alias from the caller's "Alias" claim and uses it
 * to build a cache key and to open that company's database context. It then asks the cache service
 * for the entry, passing a factory that runs no-tracking, name-ordered projections into option
 * DTOs. The full configuration gathers eight lists through the private loaders. The two
 * per-transport lookups join a link table to vehicles or drivers.
 */
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Repartos;
using SabioDbContext;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services;

public class FiltrosRepartosService : IFiltrosRepartosService
{
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ICacheService _cacheService;

    /// <summary>
    /// Lifetime handed to the cache service for every entry this class creates, so the full
    /// configuration and the per-transport lists all use the same expiry.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    public FiltrosRepartosService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ICacheService cacheService)
    {
        _contextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _cacheService = cacheService;
    }

    public async Task<FiltrosRepartosConfigDTO> ObtenerFiltrosRepartosAsync()
    {
        // The claim value is lowercased, so claims that differ only in case produce the same cache
        // key and the same context alias.
        string? alias = _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        // With no HTTP context, no claim or an empty value, an empty DTO is returned without
        // touching the cache or any database.
        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerFiltrosRepartosAsync");
            return new FiltrosRepartosConfigDTO();
        }

        // The alias is part of the key, so different companies never share a cached configuration.
        string cacheKey = $"filtros_repartos_{alias}";

        return await _cacheService.GetOrCreateAsync(cacheKey, async () =>
        {
            // The context lives inside the factory and is disposed once every loader has finished
            // awaiting.
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // The loaders are awaited one after another because they all share one DbContext, and
            // EF Core does not allow concurrent operations on a single context.
            return new FiltrosRepartosConfigDTO
            {
                Estados = await CargarEstadosAsync(db),
                Vehiculos = await CargarVehiculosAsync(db),
                Zonas = await CargarZonasAsync(db),
                Provincias = await CargarProvinciasAsync(db),
                Localidades = await CargarLocalidadesAsync(db),
                Vendedores = await CargarVendedoresAsync(db),
                Transportes = await CargarTransportesAsync(db),
                Repartidores = await CargarRepartidoresAsync(db),
            };
        }, CacheDuration);
    }

    private static async Task<List<FiltroOpcionDTO>> CargarEstadosAsync(SabioDbContext.SabioDbContext db)
    {
        return await db.Estados_Logrepartos
            .AsNoTracking()
            .OrderBy(e => e.Nombre)
            .Select(e => new FiltroOpcionDTO { Numero = e.Numero, Nombre = e.Nombre ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroVehiculoOpcionDTO>> CargarVehiculosAsync(SabioDbContext.SabioDbContext db)
    {
        // Vehicles are ordered and labelled by Descri, falling back to Patcha only when Descri is
        // null. An empty Descri is kept as is: it yields an empty Nombre and sorts ahead of other
        // names.
        return await db.Vehiculos
            .AsNoTracking()
            .OrderBy(v => v.Descri ?? v.Patcha)
            .Select(v => new FiltroVehiculoOpcionDTO
            {
                Numero = v.Numero,
                Nombre = v.Descri ?? v.Patcha ?? string.Empty,
                Pestot = v.Pestot,
                Voltot = v.Voltot
            })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarZonasAsync(SabioDbContext.SabioDbContext db)
    {
        return await db.Zonas
            .AsNoTracking()
            .OrderBy(z => z.Nombre)
            .Select(z => new FiltroOpcionDTO { Numero = z.Numero, Nombre = z.Nombre ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarProvinciasAsync(SabioDbContext.SabioDbContext db)
    {
        return await db.Provincias
            .AsNoTracking()
            .OrderBy(p => p.Nombre)
            .Select(p => new FiltroOpcionDTO { Numero = p.Numero, Nombre = p.Nombre ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroLocalidadOpcionDTO>> CargarLocalidadesAsync(SabioDbContext.SabioDbContext db)
    {
        return await db.Localidades
            .AsNoTracking()
            .OrderBy(l => l.Nombre)
            .Select(l => new FiltroLocalidadOpcionDTO
            {
                Numero = l.Numero,
                Nombre = l.Nombre ?? string.Empty,
                Provincia = l.Provin
            })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarVendedoresAsync(SabioDbContext.SabioDbContext db)
    {
        // Only vendors whose Deshab is false or null are kept. The "!= true" comparison treats a
        // null flag the same as false.
        return await db.Vendedores
            .AsNoTracking()
            .Where(v => v.Deshab != true)
            .OrderBy(v => v.Nombre)
            .Select(v => new FiltroOpcionDTO { Numero = v.Numero, Nombre = v.Nombre ?? string.Empty })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarTransportesAsync(SabioDbContext.SabioDbContext db)
    {
        // The option's Numero comes from the transport's Cuenta column, not from a Numero column,
        // so ids sent back by a client refer to Cuenta.
        return await db.Transportes
            .AsNoTracking()
            .OrderBy(t => t.Nombre)
            .Select(t => new FiltroOpcionDTO
            {
                Numero = t.Cuenta,
                Nombre = t.Nombre ?? string.Empty
            })
            .ToListAsync();
    }

    private static async Task<List<FiltroOpcionDTO>> CargarRepartidoresAsync(SabioDbContext.SabioDbContext db)
    {
        // Only users whose Habili is null or false are kept. When Nombre is null, empty or
        // whitespace, the label falls back to Login. For example, a Nombre of "  " with Login
        // "jperez" shows "jperez".
        return await db.Usuarios
            .AsNoTracking()
            .Where(u => u.Habili == null || u.Habili == false)
            .OrderBy(u => u.Nombre)
            .Select(u => new FiltroOpcionDTO
            {
                Numero = u.Numero,
                Nombre = string.IsNullOrWhiteSpace(u.Nombre) ? u.Login : u.Nombre!
            })
            .ToListAsync();
    }

    public async Task<List<FiltroVehiculoOpcionDTO>> ObtenerVehiculosPorTransporteAsync(int transporteId)
    {
        string? alias = _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerVehiculosPorTransporteAsync");
            return new List<FiltroVehiculoOpcionDTO>();
        }

        // The key includes both the alias and transporteId, so each transport's vehicle list is
        // cached on its own. Asking for transport 3 and then transport 4 creates two separate
        // entries.
        string cacheKey = $"filtros_repartos_vehiculos_por_transporte_{alias}_{transporteId}";

        return await _cacheService.GetOrCreateAsync(cacheKey, async () =>
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // The inner join keeps only Vehxtra rows whose Numveh matches an existing vehicle. The
            // labelling and ordering follow the same Descri-then-Patcha rule used for the full
            // vehicle list.
            return await (from vx in db.Vehxtra.AsNoTracking()
                          join v in db.Vehiculos.AsNoTracking() on vx.Numveh equals v.Numero
                          where vx.Numtra == transporteId
                          orderby v.Descri ?? v.Patcha
                          select new FiltroVehiculoOpcionDTO
                          {
                              Numero = v.Numero,
                              Nombre = v.Descri ?? v.Patcha ?? string.Empty,
                              Pestot = v.Pestot,
                              Voltot = v.Voltot
                          })
                .ToListAsync();
        }, CacheDuration);
    }

    public async Task<List<FiltroOpcionDTO>> ObtenerChoferesPorTransporteAsync(int transporteId)
    {
        string? alias = _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerChoferesPorTransporteAsync");
            return new List<FiltroOpcionDTO>();
        }

        string cacheKey = $"filtros_repartos_choferes_por_transporte_{alias}_{transporteId}";

        return await _cacheService.GetOrCreateAsync(cacheKey, async () =>
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Drivers are linked to the transport through Choxtra and ordered by Nombre, or by Dni
            // when Nombre is null. The label uses the same fallback and ends with an empty string
            // when both are null.
            return await (from cx in db.Choxtra.AsNoTracking()
                          join ch in db.Choferes.AsNoTracking() on cx.Numcho equals ch.Numero
                          where cx.Numtra == transporteId
                          orderby ch.Nombre ?? ch.Dni
                          select new FiltroOpcionDTO
                          {
                              Numero = ch.Numero,
                              Nombre = ch.Nombre ?? ch.Dni ?? string.Empty
                          })
                .ToListAsync();
        }, CacheDuration);
    }
}
