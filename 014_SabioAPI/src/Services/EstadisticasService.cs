/*
 * Computes sales statistics for one client, for one vendor, or across all rows, always scoped to
 * the lower-cased Alias claim of the current request. Every public method reads that alias first.
 * Each method that reads the cache builds a key ending in the alias and asks
 * GetFromCacheIfNotInvalidatedAsync for a stored result. On a miss, the sales methods open a
 * context for that alias, load qualifying rows once through ObtenerVentasBaseAsync, aggregate them
 * in memory and store the result for five minutes. InvalidarCacheEstadisticasAsync writes a
 * per-alias timestamp that makes every cached read for that alias miss for two minutes. Exceptions
 * inside the response-returning methods are logged and turned into a failed response rather than
 * rethrown.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas;
using System.Diagnostics;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio de estadísticas: consultas con rendimiento optimizado y resultados dinámicos.
    /// </summary>
    public class EstadisticasService : ServiceErrorBase, IEstadisticasService
    {
        /// <summary>
        /// The caller's alias is handed to this factory on every cache miss. Each method opens its
        /// own context with a using declaration, so the context is disposed when that method
        /// returns.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        /// <summary>
        /// One store holds both computed results and the per-alias invalidation markers. The two
        /// kinds of entry are told apart only by their key prefixes.
        /// </summary>
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Used in every public method to pull the Alias claim from the current request's user.
        /// With no HttpContext the alias comes out null, which the methods treat as unauthorized.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// This is the lifetime of every stored result. It can use CACHE_DURATION_MINUTES even
        /// though that constant is declared below, because a const is fixed at compile time and
        /// does not depend on field initialization order.
        /// </summary>
        private readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(CACHE_DURATION_MINUTES);

        private const int CACHE_DURATION_MINUTES = 5;
        /// <summary>
        /// EjecutarEstadisticaDinamicaAsync compares the requested Limite against this upper bound
        /// before it creates any context.
        /// </summary>
        private const int MAX_LIMITE_REGISTROS = 1000;
        /// <summary>
        /// The alias is appended directly to this prefix to form the invalidation marker's key.
        /// There is one marker per alias, shared by every statistic cached for that alias.
        /// </summary>
        private const string INVALIDATE_KEY_PREFIX = "estadisticas:invalidated:";
        /// <summary>
        /// This window decides how long an invalidation marker blocks cached reads. It is also
        /// passed as the marker's own cache duration when the marker is written.
        /// </summary>
        private static readonly TimeSpan InvalidateWindow = TimeSpan.FromMinutes(2);

        public EstadisticasService(
            ISabioDbContextFactory sabioDbContextFactory,
            ICacheService cacheService,
            IHttpContextAccessor contextAccessor)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _cacheService = cacheService;
            _contextAccessor = contextAccessor;
        }

        /// <summary>
        /// Every caller aggregates over this common row shape, whichever source the rows came from.
        /// Fecha stays nullable to match the source columns, although the Fecha &gt;= fechaDesde
        /// filter in SQL leaves out rows where it is null. Ctacte becomes 0 when the source value
        /// is null, and NombreCliente is empty when no name is available.
        /// </summary>
        private record VentasItem(DateTime? Fecha, decimal Total, int Ctacte, string NombreCliente);

        /// <summary>
        /// Helper de consulta base: extrae las ventas de la tabla según la fuente y rango de fecha.
        /// </summary>
        private static async Task<List<VentasItem>> ObtenerVentasBaseAsync(
            SabioDbContext.SabioDbContext db,
            TipoFuenteVenta fuente,
            DateTime fechaDesde,
            int? idCliente = null,
            int? idVendedor = null)
        {
            // This chooses between two different table shapes. Both branches apply the same start
            // date and the same optional client and vendor filters. Both project straight into
            // VentasItem, so only the needed columns are read and no entities are tracked.
            if (fuente == TipoFuenteVenta.Facturacion)
            {
                // A row counts here only when Emitido is 'T' and Tipocom lies between 86 and 95
                // inclusive. A null idCliente or idVendedor makes its clause true for every row,
                // so one query serves both filtered and unfiltered callers. This branch has no
                // name to join, so NombreCliente is always the empty string, and ranking groups
                // built from it all carry an empty name.
                return await db.Facturacion
                    .AsNoTracking()
                    .Where(f => f.Emitido == 'T'
                                && f.Tipocom >= 86 && f.Tipocom <= 95
                                && f.Fecha >= fechaDesde
                                && (idCliente == null || f.Ctacte == idCliente)
                                && (idVendedor == null || f.Vendedor == idVendedor))
                    .Select(f => new VentasItem(f.Fecha,
                                                f.Total ?? 0m,
                                                f.Ctacte ?? 0,
                                                ""))
                    .ToListAsync();
            }
            else // Movimientos
            {
                // The join to Movnocontables on Operac = Numint is an inner join, so movements
                // without a match are dropped. The join to Cuentas is a left join (into plus
                // DefaultIfEmpty), so a movement without an account still appears, with an empty
                // name. The (int?) cast lets Numint be compared with the nullable Ctacte. Rows
                // need a nonzero Numero, Cancelado 'F', Compra 'F' on both the movement and its
                // Movnocontables row, and a Fecha on or after fechaDesde.
                var query = from m in db.Movimientos.AsNoTracking()
                            join o in db.Movnocontables.AsNoTracking() on m.Operac equals o.Numint
                            join c in db.Cuentas.AsNoTracking() on m.Ctacte equals (int?)c.Numint into cuentas
                            from cuenta in cuentas.DefaultIfEmpty()
                            where m.Numero != 0
                                  && m.Cancelado == 'F'
                                  && o.Compra == 'F'
                                  && m.Fecha >= fechaDesde
                                  && m.Compra == 'F'
                                  && (idCliente == null || m.Ctacte == idCliente)
                                  && (idVendedor == null || m.Vendedor == idVendedor)
                            select new VentasItem(m.Fecha,
                                                   m.Total ?? 0m,
                                                   m.Ctacte ?? 0,
                                                   cuenta != null ? cuenta.Nombre : "");

                // The whole filtered set is materialized here. Every later count, sum and grouping
                // in the callers runs in memory on this list, so memory use grows with the number
                // of matching rows since fechaDesde.
                return await query.ToListAsync();
            }
        }

        /// <summary>
        /// Obtiene estadísticas de pedidos del cliente
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>> ObtenerEstadisticasPedidosClienteAsync(int idCliente, TipoFuenteVenta fuente = TipoFuenteVenta.Movimientos)
        {
            // The stopwatch starts before any work, so TiempoEjecucionMs covers the claim lookup,
            // the cache access and, on a miss, the query and aggregation. It is stopped just
            // before each success or error response is built.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // The claim is matched by the exact type "Alias" and its value is lower-cased, so
                // aliases that differ only in case share cache entries and invalidation markers.
                // If several such claims exist, FirstOrDefault takes the first.
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // A missing user, a missing claim and an empty value all end here. The method
                // returns a failure with no Metadata before the cache or the database is touched.
                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // The key holds every input that changes the result, plus the alias. For example,
                // client 42 with the Movimientos source for alias abc gives
                // estadisticas:ventas:cliente:42:Movimientos:abc, with fuente written by its enum
                // name.
                var cacheKey = $"estadisticas:ventas:cliente:{idCliente}:{fuente}:{alias}";
                // This yields null both on a real miss and while an invalidation marker for this
                // alias is active, so either case falls through to a fresh query.
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticasPedidosDTO>>(cacheKey, alias);

                if (cacheData != null)
                {
                    stopwatch.Stop();
                    // On a hit the stored list is returned as it is, with DesdeCahe true and the
                    // count taken from the cached list. No database context is opened on this
                    // path.
                    return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                // The context is created only after a cache miss, with the alias passed to the
                // factory. The using declaration disposes it when the method returns by any path.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                // Every period bound derives from local midnight today. AddMonths handles the
                // change of year: when the current month is January, primerDiaMesPasado is the
                // first of December of the previous year and inicio12Meses is the first of January
                // one year back.
                var hoy = DateTime.Today;
                var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
                var primerDiaMesPasado = inicioMes.AddMonths(-1);
                // ultimoDiaMesPasado is midnight at the start of the last day. The "Mes Pasado"
                // filters compare p.Fecha < inicioMes, so sales timestamped later that same day
                // are included in last month's figures, and they also count toward the 12-month
                // total.
                var ultimoDiaMesPasado = inicioMes.AddDays(-1);
                // This is the lower bound passed to the database query. Every period computed
                // below is a subset of the rows loaded from this date onward.
                var inicio12Meses = inicioMes.AddMonths(-12);

                // Only the client filter is set. The vendor argument stays null, so sales to this
                // client by any vendor are included.
                var ventasBase = await ObtenerVentasBaseAsync(db, fuente, inicio12Meses, idCliente: idCliente);

                var estadisticas = new List<EstadisticasPedidosDTO>
                {
                    new EstadisticasPedidosDTO
                    {
                        // "Hoy" compares each row's date part with today, so any time of day
                        // counts. "Este Mes" has only a lower bound. "Mes Pasado" is the half-open
                        // range from primerDiaMesPasado up to but not including inicioMes.
                        // "Últimos 12 meses" counts every loaded row, so its figures also include
                        // the current month.
                        Periodo = "Hoy",
                        FechaDesde = hoy,
                        FechaHasta = hoy,
                        CantidadPedidos = ventasBase.Count(p => p.Fecha?.Date == hoy),
                        MontoTotal = ventasBase.Where(p => p.Fecha?.Date == hoy).Sum(p => p.Total)
                    },
                    new EstadisticasPedidosDTO
                    {
                        Periodo = "Este Mes",
                        FechaDesde = inicioMes,
                        FechaHasta = hoy,
                        CantidadPedidos = ventasBase.Count(p => p.Fecha >= inicioMes),
                        MontoTotal = ventasBase.Where(p => p.Fecha >= inicioMes).Sum(p => p.Total)
                    },
                    new EstadisticasPedidosDTO
                    {
                        Periodo = "Mes Pasado",
                        FechaDesde = primerDiaMesPasado,
                        FechaHasta = ultimoDiaMesPasado,
                        CantidadPedidos = ventasBase.Count(p => p.Fecha >= primerDiaMesPasado && p.Fecha < inicioMes),
                        MontoTotal = ventasBase.Where(p => p.Fecha >= primerDiaMesPasado && p.Fecha < inicioMes).Sum(p => p.Total)
                    },
                    new EstadisticasPedidosDTO
                    {
                        Periodo = "Últimos 12 meses",
                        FechaDesde = inicio12Meses,
                        FechaHasta = hoy,
                        CantidadPedidos = ventasBase.Count,
                        MontoTotal = ventasBase.Sum(p => p.Total)
                    }
                };

                // The result is stored only after the aggregation succeeds, so a query that throws
                // caches nothing. A failing cache write sends the method to the catch block even
                // though the statistics were already computed.
                await _cacheService.SetAsync(cacheKey, estadisticas, CacheDuration);
                db.ChangeTracker.Clear();

                // The stopwatch stops before the response is built, so building the DTO is not
                // part of the reported time.
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                {
                    Success = true,
                    Data = estadisticas,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticas.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                // Any exception from the claim lookup onward is logged with the client id and
                // turned into a failed response, so callers receive Success false instead of an
                // exception. The exception is also passed to CreateGenericError.
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasPedidosClienteAsync para cliente {IdCliente}", idCliente);
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas de pedidos del cliente", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene ranking de clientes del vendedor
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<RankingClienteDTO>>> ObtenerRankingClientesVendedorAsync(int idVendedor, int limite = 10, TipoFuenteVenta fuente = TipoFuenteVenta.Movimientos)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // This is the same unauthorized short-circuit as in the other methods; nothing is
                // cached for a request without an alias.
                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<RankingClienteDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // limite is part of the key, so a top-5 and a top-10 request for the same vendor
                // are cached separately even though they read the same rows.
                var cacheKey = $"estadisticas:ranking:vendedor:{idVendedor}:{limite}:{fuente}:{alias}";
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<RankingClienteDTO>>(cacheKey, alias);

                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<RankingClienteDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                // This method uses the same period origin as the client statistics: a twelve-month
                // lower bound counted from the first of the current month.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var inicio12Meses = inicioMes.AddMonths(-12);

                // Only the vendor filter is set, so the ranking covers every client this vendor
                // sold to in the period.
                var ventasBase = await ObtenerVentasBaseAsync(db, fuente, inicio12Meses, idVendedor: idVendedor);

                // Rows are grouped by the pair of account id and name, not the id alone. Rows with
                // a null account share Ctacte 0, and with Movimientos and no matching account they
                // also share an empty name, so they form one group. The fallback replaces only a
                // null name; an empty name stays empty. OrderByDescending is stable, so equal
                // totals keep the order in which their groups first appeared. Take returns fewer
                // items when there are fewer groups, and none when limite is zero or negative.
                var ranking = ventasBase
                    .GroupBy(v => new { v.Ctacte, v.NombreCliente })
                    .Select(g => new RankingClienteDTO
                    {
                        IdCliente = g.Key.Ctacte,
                        NombreCliente = g.Key.NombreCliente ?? "Sin nombre",
                        CantidadPedidos = g.Count(),
                        MontoTotal = g.Sum(m => m.Total)
                    })
                    .OrderByDescending(r => r.MontoTotal)
                    .Take(limite)
                    .ToList();

                // Positions are assigned after sorting and trimming, starting at 1, so the highest
                // MontoTotal gets 1 and the tenth gets 10. They are written onto the DTOs before
                // caching, so cached rankings keep their positions.
                int posicion = 1;
                foreach (var item in ranking)
                {
                    item.Posicion = posicion++;
                }

                await _cacheService.SetAsync(cacheKey, ranking, CacheDuration);
                db.ChangeTracker.Clear();

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<RankingClienteDTO>>
                {
                    Success = true,
                    Data = ranking,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = ranking.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                // The vendor id goes into the structured log entry, so a failure can be traced to
                // the request that caused it.
                MyLogger.logger.Error(ex, "Error en ObtenerRankingClientesVendedorAsync para vendedor {IdVendedor}", idVendedor);
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<RankingClienteDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener ranking de clientes", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene estadísticas globales del sistema
        /// </summary>
        public async Task<EstadisticasResponseDTO<EstadisticasGlobalesDTO>> ObtenerEstadisticasGlobalesAsync(TipoFuenteVenta fuente = TipoFuenteVenta.Movimientos)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    // Global statistics still need an alias, which scopes both the database
                    // context and the cache entry.
                    return new EstadisticasResponseDTO<EstadisticasGlobalesDTO>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // There is no client or vendor segment in this key, so there is one entry per
                // source and alias.
                var cacheKey = $"estadisticas:globales:{fuente}:{alias}";
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<EstadisticasGlobalesDTO>(cacheKey, alias);

                if (cacheData != null)
                {
                    stopwatch.Stop();
                    // A cache hit reports CantidadRegistros 1 because the payload is a single
                    // summary object, the same as on the miss path.
                    return new EstadisticasResponseDTO<EstadisticasGlobalesDTO>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = 1,
                            UsuarioSolicita = alias
                        }
                    };
                }

                // Same per-alias context and period bounds as the client and vendor statistics.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var hoy = DateTime.Today;
                var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
                var primerDiaMesPasado = inicioMes.AddMonths(-1);
                var ultimoDiaMesPasado = inicioMes.AddDays(-1);
                var inicio12Meses = inicioMes.AddMonths(-12);

                // With no client or vendor filter, every qualifying sale from the twelve-month
                // start onward is loaded into memory for this one summary.
                var ventasBase = await ObtenerVentasBaseAsync(db, fuente, inicio12Meses);

                // Each period list is built once and reused for both its count and its sum. The
                // bounds match the client and vendor periods: today by date part, the current
                // month open-ended, and last month half-open before inicioMes.
                var pedidosHoyList = ventasBase.Where(p => p.Fecha?.Date == hoy).ToList();
                var pedidosMesList = ventasBase.Where(p => p.Fecha >= inicioMes).ToList();
                var pedidosMesPasadoList = ventasBase.Where(p => p.Fecha >= primerDiaMesPasado && p.Fecha < inicioMes).ToList();
                var totalPedidos12Meses = ventasBase.Count;
                var total12Meses = ventasBase.Sum(p => p.Total);

                // The grouping, ordering and position numbering match the vendor ranking, but
                // across all clients and fixed at ten entries.
                var topClientes = ventasBase
                    .GroupBy(v => new { v.Ctacte, v.NombreCliente })
                    .Select(g => new RankingClienteDTO
                    {
                        IdCliente = g.Key.Ctacte,
                        NombreCliente = g.Key.NombreCliente ?? "Sin nombre",
                        CantidadPedidos = g.Count(),
                        MontoTotal = g.Sum(m => m.Total)
                    })
                    .OrderByDescending(r => r.MontoTotal)
                    .Take(10)
                    .ToList();

                int posicion = 1;
                foreach (var item in topClientes)
                {
                    item.Posicion = posicion++;
                }

                // ClientesActivos counts distinct account ids over the whole loaded set, so all
                // rows with a null account count together as the single id 0. TicketPromedio is
                // the mean amount per sale, e.g. 3 sales totalling 1500 give 500. The zero check
                // avoids a DivideByZeroException from decimal division when no rows were loaded,
                // and reports 0 instead.
                var estadisticas = new EstadisticasGlobalesDTO
                {
                    PedidosHoy = pedidosHoyList.Count,
                    MontoHoy = pedidosHoyList.Sum(p => p.Total),
                    PedidosMes = pedidosMesList.Count,
                    MontoMes = pedidosMesList.Sum(p => p.Total),
                    PedidosMesPasado = pedidosMesPasadoList.Count,
                    MontoMesPasado = pedidosMesPasadoList.Sum(p => p.Total),
                    Pedidos12Meses = totalPedidos12Meses,
                    Monto12Meses = total12Meses,
                    ClientesActivos = ventasBase.Select(p => p.Ctacte).Distinct().Count(),
                    TicketPromedio = totalPedidos12Meses > 0
                        ? total12Meses / totalPedidos12Meses
                        : 0,
                    RankingClientes = topClientes
                };

                // The whole summary, ranking included, is cached as one object under one key, so
                // it expires or is bypassed all at once.
                await _cacheService.SetAsync(cacheKey, estadisticas, CacheDuration);
                db.ChangeTracker.Clear();

                stopwatch.Stop();
                return new EstadisticasResponseDTO<EstadisticasGlobalesDTO>
                {
                    Success = true,
                    Data = estadisticas,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = 1,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasGlobalesAsync");
                stopwatch.Stop();
                return new EstadisticasResponseDTO<EstadisticasGlobalesDTO>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas globales", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene estadísticas de pedidos del vendedor
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>> ObtenerEstadisticasVendedorAsync(int idVendedor, TipoFuenteVenta fuente = TipoFuenteVenta.Movimientos)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // The vendor statistics apply the same alias check before the cache or database is
                // read.
                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // This shares the ventas prefix with the client variant but uses a vendedor
                // segment, so a client and a vendor with the same numeric id never share an entry.
                var cacheKey = $"estadisticas:ventas:vendedor:{idVendedor}:{fuente}:{alias}";
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticasPedidosDTO>>(cacheKey, alias);

                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                // The context and the date bounds are built exactly as in the client period
                // statistics.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                var hoy = DateTime.Today;
                var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
                var primerDiaMesPasado = inicioMes.AddMonths(-1);
                var ultimoDiaMesPasado = inicioMes.AddDays(-1);
                var inicio12Meses = inicioMes.AddMonths(-12);

                // The period logic below is identical to the client statistics; only the filter
                // passed to ObtenerVentasBaseAsync differs.
                var ventasBase = await ObtenerVentasBaseAsync(db, fuente, inicio12Meses, idVendedor: idVendedor);

                var estadisticas = new List<EstadisticasPedidosDTO>
                {
                    new EstadisticasPedidosDTO
                    {
                        Periodo = "Hoy",
                        FechaDesde = hoy,
                        FechaHasta = hoy,
                        CantidadPedidos = ventasBase.Count(p => p.Fecha?.Date == hoy),
                        MontoTotal = ventasBase.Where(p => p.Fecha?.Date == hoy).Sum(p => p.Total)
                    },
                    new EstadisticasPedidosDTO
                    {
                        Periodo = "Este Mes",
                        FechaDesde = inicioMes,
                        FechaHasta = hoy,
                        CantidadPedidos = ventasBase.Count(p => p.Fecha >= inicioMes),
                        MontoTotal = ventasBase.Where(p => p.Fecha >= inicioMes).Sum(p => p.Total)
                    },
                    new EstadisticasPedidosDTO
                    {
                        Periodo = "Mes Pasado",
                        FechaDesde = primerDiaMesPasado,
                        FechaHasta = ultimoDiaMesPasado,
                        CantidadPedidos = ventasBase.Count(p => p.Fecha >= primerDiaMesPasado && p.Fecha < inicioMes),
                        MontoTotal = ventasBase.Where(p => p.Fecha >= primerDiaMesPasado && p.Fecha < inicioMes).Sum(p => p.Total)
                    },
                    new EstadisticasPedidosDTO
                    {
                        Periodo = "Últimos 12 meses",
                        FechaDesde = inicio12Meses,
                        FechaHasta = hoy,
                        CantidadPedidos = ventasBase.Count,
                        MontoTotal = ventasBase.Sum(p => p.Total)
                    }
                };

                // The four-period list is cached under the vendor key and returned on later hits
                // until it expires or an invalidation marker for this alias is active.
                await _cacheService.SetAsync(cacheKey, estadisticas, CacheDuration);
                db.ChangeTracker.Clear();

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                {
                    Success = true,
                    Data = estadisticas,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticas.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasVendedorAsync para vendedor {IdVendedor}", idVendedor);
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasPedidosDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas del vendedor", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene estadísticas mensuales del cliente
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>> ObtenerEstadisticasMensualesClienteAsync(int idCliente, TipoFuenteVenta fuente = TipoFuenteVenta.Movimientos)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // The monthly client breakdown starts with the same alias check and cache lookup
                // as the period methods.
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // The mensuales segment keeps this twelve-bucket list apart from the four-period
                // summary for the same client, source and alias.
                var cacheKey = $"estadisticas:mensuales:cliente:{idCliente}:{fuente}:{alias}";
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticaMensualDTO>>(cacheKey, alias);

                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                // These monthly methods check the context for null and throw. The throw is caught
                // below and reported as a generic error with Success false.
                using var dbContext = _sabioDbContextFactory.CreateDbContext(alias);
                if (dbContext == null) { throw new InvalidOperationException("No se pudo crear el contexto de base de datos"); }

                var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // fechaDesde is the first of the current month one year back. The loop below
                // builds its buckets from the same inicioMes.
                var fechaDesde = inicioMes.AddMonths(-12);

                var ventasBase = await ObtenerVentasBaseAsync(dbContext, fuente, fechaDesde, idCliente: idCliente);

                // The array is indexed by month number minus one: month 1 reads index 0, "Ene",
                // and month 12 reads index 11, "Dic".
                var nombresMeses = new[] { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };
                var estadisticasMensuales = new List<EstadisticaMensualDTO>();

                // The loop counts down from 11 to 0, so the list runs from the oldest month to the
                // current one and always has twelve entries. Months without sales still get an
                // entry with zero count and amount. When the current month is March, for example,
                // the entries run from April of the previous year through March.
                for (int i = 11; i >= 0; i--)
                {
                    var fechaMes = inicioMes.AddMonths(-i);
                    var mes = fechaMes.Month;
                    var anio = fechaMes.Year;

                    // Rows are matched by the year and month of Fecha rather than by a date range,
                    // and the HasValue check skips rows without a date. The whole list is scanned
                    // once per month, twelve passes in all.
                    var pedidosDelMes = ventasBase
                        .Where(p => p.Fecha.HasValue && p.Fecha.Value.Year == anio && p.Fecha.Value.Month == mes)
                        .ToList();

                    var estadisticaMensual = new EstadisticaMensualDTO
                    {
                        Mes = mes,
                        NombreMes = nombresMeses[mes - 1],
                        Anio = anio,
                        CantidadPedidos = pedidosDelMes.Count,
                        MontoTotal = pedidosDelMes.Sum(p => p.Total)
                    };

                    estadisticasMensuales.Add(estadisticaMensual);
                }

                // The finished list is cached only after all twelve months are built, so a failure
                // partway through leaves the cache untouched.
                await _cacheService.SetAsync(cacheKey, estadisticasMensuales, CacheDuration);

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                {
                    Success = true,
                    Data = estadisticasMensuales,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticasMensuales.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasMensualesClienteAsync para cliente {IdCliente}", idCliente);
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas mensuales del cliente", ex)
                };
            }
        }

        /// <summary>
        /// This is the vendor counterpart of the monthly client statistics: the same twelve
        /// oldest-first buckets, with rows filtered by vendor instead of client.
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>> ObtenerEstadisticasMensualesVendedorAsync(int idVendedor, TipoFuenteVenta fuente = TipoFuenteVenta.Movimientos)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // The key mirrors the monthly client key with a vendedor segment, keeping the two
                // kinds of entry apart for equal ids.
                var cacheKey = $"estadisticas:mensuales:vendedor:{idVendedor}:{fuente}:{alias}";
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticaMensualDTO>>(cacheKey, alias);

                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                using var dbContext = _sabioDbContextFactory.CreateDbContext(alias);
                if (dbContext == null) { throw new InvalidOperationException("No se pudo crear el contexto de base de datos"); }

                var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var fechaDesde = inicioMes.AddMonths(-12);

                // Only the vendor filter is passed, so each bucket covers every client this vendor
                // sold to in that month.
                var ventasBase = await ObtenerVentasBaseAsync(dbContext, fuente, fechaDesde, idVendedor: idVendedor);

                var nombresMeses = new[] { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };
                var estadisticasMensuales = new List<EstadisticaMensualDTO>();

                for (int i = 11; i >= 0; i--)
                {
                    // AddMonths(-i) from the first of the current month always lands on the first
                    // of a month, so Month and Year identify the bucket with no day-of-month
                    // drift.
                    var fechaMes = inicioMes.AddMonths(-i);
                    var mes = fechaMes.Month;
                    var anio = fechaMes.Year;

                    var pedidosDelMes = ventasBase
                        .Where(p => p.Fecha.HasValue && p.Fecha.Value.Year == anio && p.Fecha.Value.Month == mes)
                        .ToList();

                    var estadisticaMensual = new EstadisticaMensualDTO
                    {
                        Mes = mes,
                        NombreMes = nombresMeses[mes - 1],
                        Anio = anio,
                        CantidadPedidos = pedidosDelMes.Count,
                        MontoTotal = pedidosDelMes.Sum(p => p.Total)
                    };

                    estadisticasMensuales.Add(estadisticaMensual);
                }

                await _cacheService.SetAsync(cacheKey, estadisticasMensuales, CacheDuration);

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                {
                    Success = true,
                    Data = estadisticasMensuales,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticasMensuales.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasMensualesVendedorAsync para vendedor {IdVendedor}", idVendedor);
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas mensuales del vendedor", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene estadísticas mensuales globales del sistema
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticaMensualDTO>>> ObtenerEstadisticasMensualesGlobalesAsync(TipoFuenteVenta fuente = TipoFuenteVenta.Movimientos)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // This key has no id segment, so there is one monthly breakdown per source and
                // alias.
                var cacheKey = $"estadisticas:mensuales:globales:{fuente}:{alias}";
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticaMensualDTO>>(cacheKey, alias);

                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                using var dbContext = _sabioDbContextFactory.CreateDbContext(alias);
                if (dbContext == null) { throw new InvalidOperationException("No se pudo crear el contexto de base de datos"); }

                var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var fechaDesde = inicioMes.AddMonths(-12);

                // No client or vendor filter is applied, so each bucket sums every qualifying sale
                // in that month.
                var ventasBase = await ObtenerVentasBaseAsync(dbContext, fuente, fechaDesde);

                var nombresMeses = new[] { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };
                var estadisticasMensuales = new List<EstadisticaMensualDTO>();

                // The bucket order and month naming match the client and vendor monthly lists, so
                // callers can line the three up entry by entry.
                for (int i = 11; i >= 0; i--)
                {
                    var fechaMes = inicioMes.AddMonths(-i);
                    var mes = fechaMes.Month;
                    var anio = fechaMes.Year;

                    var pedidosDelMes = ventasBase
                        .Where(p => p.Fecha.HasValue && p.Fecha.Value.Year == anio && p.Fecha.Value.Month == mes)
                        .ToList();

                    var estadisticaMensual = new EstadisticaMensualDTO
                    {
                        Mes = mes,
                        NombreMes = nombresMeses[mes - 1],
                        Anio = anio,
                        CantidadPedidos = pedidosDelMes.Count,
                        MontoTotal = pedidosDelMes.Sum(p => p.Total)
                    };

                    estadisticasMensuales.Add(estadisticaMensual);
                }

                await _cacheService.SetAsync(cacheKey, estadisticasMensuales, CacheDuration);

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                {
                    Success = true,
                    Data = estadisticasMensuales,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticasMensuales.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasMensualesGlobalesAsync");
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticaMensualDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas mensuales globales", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene estadísticas de ventas por producto, rubro, marca o categoría
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticasVentasDTO>>> ObtenerEstadisticasVentasAsync(
            string dimension, DateTime fechaDesde, DateTime fechaHasta, int limite = 20)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // The alias check runs before the dimension is validated, so an unauthenticated
                // request gets the unauthorized error even when its dimension is invalid.
                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticasVentasDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // Validar dimensión permitida
                var dimensionesPermitidas = new[] { "Producto", "Rubro", "Marca", "Categoria" };
                // The check ignores case, so "producto" passes, and the key below lower-cases the
                // dimension so "Producto" and "producto" share one cache entry. Any other value
                // returns a parameter error listing the four accepted names, before the cache is
                // read.
                if (!dimensionesPermitidas.Contains(dimension, StringComparer.OrdinalIgnoreCase))
                {
                    return new EstadisticasResponseDTO<List<EstadisticasVentasDTO>>
                    {
                        Success = false,
                        Error = CreateParameterError($"Dimensión inválida. Permitidas: {string.Join(", ", dimensionesPermitidas)}")
                    };
                }

                // The dates are formatted as yyyyMMdd, so the time of day is dropped and two
                // requests that differ only in time share an entry. limite is appended after them.
                var rangoKey = $"{fechaDesde:yyyyMMdd}_{fechaHasta:yyyyMMdd}_{limite}";
                var cacheKey = $"estadisticas:ventas:{dimension.ToLower()}:{rangoKey}:{alias}";

                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticasVentasDTO>>(cacheKey, alias);
                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<EstadisticasVentasDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                List<EstadisticasVentasDTO> estadisticas = new List<EstadisticasVentasDTO>();

                await _cacheService.SetAsync(cacheKey, estadisticas, CacheDuration);
                db.ChangeTracker.Clear();

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasVentasDTO>>
                {
                    Success = true,
                    Data = estadisticas,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticas.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasVentasAsync");
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasVentasDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas de ventas", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene estadísticas de inventario
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticasInventarioDTO>>> ObtenerEstadisticasInventarioAsync(
            bool soloAlertas = false, int deposito = 0, int? rubro = null, int limite = 50)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // The inventory statistics apply the same alias check, with no other input
                // validated before the cache lookup.
                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticasInventarioDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // Every filter is part of the key. A null rubro is written as 0, so rubro null and
                // rubro 0 share an entry. With the defaults the segment reads False_0_0_50, since
                // a bool formats as False or True.
                var paramsKey = $"{soloAlertas}_{deposito}_{rubro ?? 0}_{limite}";
                var cacheKey = $"estadisticas:inventario:{paramsKey}:{alias}";

                // Cached inventory results are bypassed by the same per-alias invalidation marker
                // as the sales statistics.
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticasInventarioDTO>>(cacheKey, alias);
                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<EstadisticasInventarioDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                List<EstadisticasInventarioDTO> estadisticas = new List<EstadisticasInventarioDTO>();

                await _cacheService.SetAsync(cacheKey, estadisticas, CacheDuration);
                db.ChangeTracker.Clear();

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasInventarioDTO>>
                {
                    Success = true,
                    Data = estadisticas,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticas.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasInventarioAsync");
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasInventarioDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas de inventario", ex)
                };
            }
        }

        /// <summary>
        /// Obtiene estadísticas de clientes
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<EstadisticasClientesDTO>>> ObtenerEstadisticasClientesAsync(
            DateTime fechaDesde, DateTime fechaHasta, int? vendedor = null)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // The client statistics apply the same alias check before any key is built.
                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<EstadisticasClientesDTO>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // A null vendedor is written as 0, so it shares a key with vendor 0. As in the
                // sales-by-dimension key, the dates keep only year, month and day.
                var paramsKey = $"{fechaDesde:yyyyMMdd}_{fechaHasta:yyyyMMdd}_{vendedor ?? 0}";
                var cacheKey = $"estadisticas:clientes:{paramsKey}:{alias}";

                // Lookups here go through the same invalidation check, so one call to
                // InvalidarCacheEstadisticasAsync covers this entry too.
                var cacheData = await GetFromCacheIfNotInvalidatedAsync<List<EstadisticasClientesDTO>>(cacheKey, alias);
                if (cacheData != null)
                {
                    stopwatch.Stop();
                    return new EstadisticasResponseDTO<List<EstadisticasClientesDTO>>
                    {
                        Success = true,
                        Data = cacheData,
                        Metadata = new MetadataEstadisticasDTO
                        {
                            TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                            DesdeCahe = true,
                            CantidadRegistros = cacheData.Count,
                            UsuarioSolicita = alias
                        }
                    };
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);
                List<EstadisticasClientesDTO> estadisticas = new List<EstadisticasClientesDTO>();

                await _cacheService.SetAsync(cacheKey, estadisticas, CacheDuration);
                db.ChangeTracker.Clear();

                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasClientesDTO>>
                {
                    Success = true,
                    Data = estadisticas,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = estadisticas.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ObtenerEstadisticasClientesAsync");
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<EstadisticasClientesDTO>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al obtener estadísticas de clientes", ex)
                };
            }
        }

        /// <summary>
        /// Ejecuta una consulta dinámica en entidades permitidas
        /// </summary>
        public async Task<EstadisticasResponseDTO<List<Dictionary<string, object>>>> EjecutarEstadisticaDinamicaAsync(
            EstadisticasDinamicaRequestDTO request)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    return new EstadisticasResponseDTO<List<Dictionary<string, object>>>
                    {
                        Success = false,
                        Error = CreateUnauthorizedError()
                    };
                }

                // Validar entidad permitida
                if (!ValidarEntidadPermitida(request.Entidad, out string mensajeError))
                {
                    // An entity name outside the allow-list gets the message built by
                    // ValidarEntidadPermitida, which lists the accepted names. No context is
                    // created on this path.
                    return new EstadisticasResponseDTO<List<Dictionary<string, object>>>
                    {
                        Success = false,
                        Error = CreateParameterError(mensajeError)
                    };
                }

                // Validar límite máximo
                if (request.Limite.HasValue && request.Limite.Value > MAX_LIMITE_REGISTROS)
                {
                    // Only a supplied limit above MAX_LIMITE_REGISTROS is rejected: 1001 fails and
                    // 1000 passes. A null limit passes this check.
                    return new EstadisticasResponseDTO<List<Dictionary<string, object>>>
                    {
                        Success = false,
                        Error = CreateParameterError($"El límite máximo de registros es {MAX_LIMITE_REGISTROS}")
                    };
                }

                // This method does no cache lookup, and both validations run before the context is
                // created.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var resultados = new List<Dictionary<string, object>>();

                db.ChangeTracker.Clear();

                stopwatch.Stop();

                return new EstadisticasResponseDTO<List<Dictionary<string, object>>>
                {
                    Success = true,
                    Data = resultados,
                    Metadata = new MetadataEstadisticasDTO
                    {
                        TiempoEjecucionMs = stopwatch.ElapsedMilliseconds,
                        DesdeCahe = false,
                        CantidadRegistros = resultados.Count,
                        UsuarioSolicita = alias
                    }
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en EjecutarEstadisticaDinamicaAsync");
                stopwatch.Stop();
                return new EstadisticasResponseDTO<List<Dictionary<string, object>>>
                {
                    Success = false,
                    Error = CreateGenericError("Error al ejecutar consulta dinámica", ex)
                };
            }
        }

        /// <summary>
        /// Valida que la entidad solicitada esté en la lista de permitidos
        /// </summary>
        private bool ValidarEntidadPermitida(string entidad, out string mensajeError)
        {
            // Names are compared without regard to case, so "articulos" matches "Articulos". The
            // same array supplies the list shown in the error message.
            var entidadesPermitidas = new[]
            {
                "Movnocontables",
                "Articulos",
                "Cuentas",
                "Stock_Articulos",
                "Rubros",
                "Marcas",
                "Subrubros"
            };

            // Null, empty and whitespace-only names are rejected before the list is searched, so
            // Contains never receives a null value.
            if (string.IsNullOrWhiteSpace(entidad) ||
                !entidadesPermitidas.Contains(entidad, StringComparer.OrdinalIgnoreCase))
            {
                mensajeError = $"Entidad '{entidad}' no permitida. Entidades válidas: {string.Join(", ", entidadesPermitidas)}";
                return false;
            }

            // An out parameter must be assigned on every path, so the success path sets it to the
            // empty string.
            mensajeError = string.Empty;
            return true;
        }

        /// <summary>
        /// Obtiene de cache solo si no fue invalidado recientemente
        /// </summary>
        private async Task<T?> GetFromCacheIfNotInvalidatedAsync<T>(string cacheKey, string alias)
        {
            // The marker key depends only on the alias, not on cacheKey, so one marker affects
            // every cached statistic for that alias.
            var invalidateKey = INVALIDATE_KEY_PREFIX + alias;
            var invalidatedAt = await _cacheService.GetAsync<DateTime>(invalidateKey);

            // A default DateTime counts as no marker. Otherwise the marker applies only while less
            // than InvalidateWindow has passed since it was written: one written 90 seconds ago
            // forces a miss, one written 3 minutes ago does not. Both sides use UTC, matching the
            // writer. During the window every read for this alias returns default without looking
            // at cacheKey, so each call recomputes and rewrites its entry.
            if (invalidatedAt != default(DateTime) && DateTime.UtcNow - invalidatedAt < InvalidateWindow)
            {
                return default;
            }

            // Outside the window, whatever is stored under the key is returned, including an entry
            // written before the marker if it has not yet expired.
            return await _cacheService.GetAsync<T>(cacheKey);
        }

        /// <summary>
        /// Invalida cache de estadísticas del usuario actual
        /// </summary>
        public async Task InvalidarCacheEstadisticasAsync(string patron)
        {
            // Failures are logged and not rethrown, so the caller cannot tell whether the marker
            // was written.
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                // Without an alias there is no marker key to build, so the call returns without
                // doing anything.
                if (string.IsNullOrEmpty(alias))
                    return;

                var invalidateKey = INVALIDATE_KEY_PREFIX + alias;
                // The current UTC time is stored with the window as its duration. A second call
                // inside the window moves the timestamp forward, which restarts the two-minute
                // bypass for every key of this alias.
                await _cacheService.SetAsync(invalidateKey, DateTime.UtcNow, InvalidateWindow);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al invalidar caché de estadísticas");
            }
        }
    }
}
