using Microsoft.EntityFrameworkCore;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Resultado de stock por artículo (solo Codart y Cantidad, sin objetos grandes).
/// </summary>
public record StockPorArticuloDto
{
    public string Codart { get; init; } = string.Empty;
    public decimal Cantidad { get; init; }
}

/// <summary>
/// Implementación del servicio de stock fisico
/// </summary>
public class StockService : IStockService
{
    // ========== Query base: movimientos de artículos ==========
    /// <summary>
    /// Base query de movimientos de artículos. Aplica filtros equivalentes a WH_Mov_ArtFiltrado.
    /// </summary>
    public IQueryable<V_Mov_ArtModel> QueryMovimientosArticulos(
        SabioDbContext.SabioDbContext db,
        List<short>? depositos = null,
        DateTime? fechaHasta = default,
        List<string>? codigosArticulos = null,
        List<int>? ubicaciones = null)
    {
        // Rows are read-only, so change tracking is skipped.
        var query = db.V_Mov_Art.AsNoTracking();

        // Filtro depósitos: 0/null = todos; 1 = igualdad (sargable); N = Contains
        if (depositos != null && depositos.Count == 1)
        {
            // Copying the single value into a local lets the filter become a plain equality
            // instead of a list lookup.
            var depositoUnico = depositos[0];
            query = query.Where(v => v.Deposi == depositoUnico);
        }
        else if (depositos != null && depositos.Count > 0)
        {
            query = query.Where(v => depositos.Contains(v.Deposi));
        }

        // Filtro fecha: inclusive <= fechaHasta
        if (fechaHasta.HasValue)
        {
            // Movements on the cut-off date itself are included.
            query = query.Where(v => v.Fecha <= fechaHasta.Value);
        }

        // Filtro artículos: 0 valores = todos; 1 = igualdad; N = Contains
        if (codigosArticulos != null && codigosArticulos.Count == 1)
        {
            var codartUnico = codigosArticulos[0];
            query = query.Where(v => v.Codart == codartUnico);
        }
        else if (codigosArticulos != null && codigosArticulos.Count > 0)
        {
            // Rows with a null Codart are excluded explicitly before the list lookup.
            query = query.Where(v => v.Codart != null && codigosArticulos.Contains(v.Codart));
        }

        // Filtro ubicación: solo si ubicaciones no nulo y tiene elementos
        if (ubicaciones != null && ubicaciones.Any())
        {
            query = query.Where(v => ubicaciones.Contains(v.Ubicar));
        }

        // The query is not executed here; callers compose further operators or materialize it.
        return query;
    }

    // ========== Query materializado: stock físico por artículo (depósito 0 o depósito X) ==========
    /// <summary>
    /// Query materializado (no ejecutada) de stock físico por artículo (suma de movimientos).
    /// deposito se normaliza a 0 si es negativo; 0 = todos los depósitos; >0 = solo ese depósito.
    /// </summary>
    public IQueryable<StockPorArticuloDto> QueryStockFisicoPorArticulo(
        SabioDbContext.SabioDbContext db,
        short deposito = 0)
    {
        // A negative or zero deposit means all deposits, so no deposit list is passed; for
        // example, -1 and 0 both give the total across every deposit.
        var depositos = deposito <= 0 ? null : new List<short> { deposito };
        var query = QueryMovimientosArticulos(db, depositos, default, null, null);

        // Quantities are summed as nullable so an empty group yields null, which becomes 0 rather
        // than failing.
        return query
            .GroupBy(v => v.Codart)
            .Select(g => new StockPorArticuloDto
            {
                Codart = g.Key ?? string.Empty,
                Cantidad = g.Sum(v => (decimal?)v.Cantid) ?? 0m
            });
    }

    /// <summary>
    /// Query materializado (no ejecutada) de stock físico por artículo a una fecha (inclusiva).
    /// deposito: 0 = todos; &gt;0 = solo ese depósito.
    /// </summary>
    public IQueryable<StockPorArticuloDto> QueryStockFisicoAFecha(
        SabioDbContext.SabioDbContext db,
        DateTime fecha,
        short deposito = 0)
    {
        var depositos = deposito <= 0 ? null : new List<short> { deposito };
        var query = QueryMovimientosArticulos(db, depositos, fecha, null, null);

        // The grouping matches QueryStockFisicoPorArticulo; only the inclusive date cut-off
        // differs.
        return query
            .GroupBy(v => v.Codart)
            .Select(g => new StockPorArticuloDto
            {
                Codart = g.Key ?? string.Empty,
                Cantidad = g.Sum(v => (decimal?)v.Cantid) ?? 0m
            });
    }

    /// <summary>
    /// Query materializado (no ejecutada) de stock agregado por artículo (depósitos indicados; null o vacío = todos).
    /// </summary>
    public IQueryable<StockPorArticuloDto> QueryStockFisicoDepositos(
        SabioDbContext.SabioDbContext db,
        List<short>? depositos = null,
        List<string>? codigosArticulos = null)
    {
        // With no item list, every item is grouped; an empty list has the same effect as null.
        var query = QueryMovimientosArticulos(db, depositos, default, codigosArticulos, null);

        return query
            .GroupBy(v => v.Codart)
            .Select(g => new StockPorArticuloDto
            {
                Codart = g.Key ?? string.Empty,
                Cantidad = g.Sum(v => (decimal?)v.Cantid) ?? 0m
            });
    }

    // ========== Cache-aside: stock físico por artículo consultando tablas base (Articulos_Movimientos) ==========
    public static string ClaveFisico(string prefijoBase, string codart, string depositos)
        => $"{prefijoBase}stock_fisico:{codart}:depo{depositos}";

    /// <summary>
    /// Obtiene stock físico de múltiples artículos usando cache-aside pattern.
    /// Primero chequea cache, consulta DB solo por los que faltan, y cachea el resultado.
    /// </summary>
    public async Task<Dictionary<string, decimal>> ObtenerStockFisicoConCacheAsync(
        SabioDbContext.SabioDbContext db,
        List<string> codigosArticulos,
        List<short> depositos,
        ICacheService cacheService,
        TimeSpan? cacheDuration = null,
        bool ignorarCache = false)
    {
        if (codigosArticulos == null || !codigosArticulos.Any())
        {
            // Empty or null input returns an empty result without touching the cache or the
            // database.
            return new Dictionary<string, decimal>();
        }
        // stock_fisico cambia cada vez que se registra un movimiento nuevo → TTL corto por defecto.
        var duration = cacheDuration ?? TimeSpan.FromMinutes(5);

        // Clave del depósito (normalizada para consistencia)
        var depoKey = depositos != null && depositos.Any()
            ? string.Join(",", depositos.OrderBy(d => d))
            : "0";

        // Resultado final
        var resultado = new Dictionary<string, decimal>();
        // "Base" de la bd config: el cache se aísla por base. Debe usarse el MISMO prefijo para construir la
        // clave al chequear (GetAsync) y al cachear misses (SetAsync): si un miss se cacheara bajo la clave
        // "pelada", sería visible inter-base y serviría valores vacíos por artículo.
        string prefijoBase = CachePorBase.Prefijo(db);

        // Si se fuerza ignorar caché, consultar todo directamente
        List<string> articulosSinCache;
        if (ignorarCache)
        {
            // When the cache is bypassed, every item is queried and its cache entry is rewritten
            // with the fresh value.
            articulosSinCache = new List<string>(codigosArticulos);
        }
        else
        {
            // Paso 1: Chequear cache por cada artículo
            articulosSinCache = new List<string>();

            foreach (var codart in codigosArticulos)
            {
                // Keys include the database prefix and the sorted deposit list, so the same item
                // under another deposit set or database is a separate entry; "0" stands for all
                // deposits.
                var cacheKey = ClaveFisico(prefijoBase, codart, depoKey);
                var cached = await cacheService.GetAsync<Dictionary<string, decimal>>(cacheKey);

                // The cached value is wrapped in a dictionary under "value"; an entry without that
                // key is treated as a miss and queried again.
                if (cached != null && cached.ContainsKey("value"))
                {
                    resultado[codart] = cached["value"];
                }
                else
                {
                    articulosSinCache.Add(codart);
                }
            }
        }

        // Paso 2: Consultar DB solo por los que faltaban (o todos si se ignora caché)
        if (articulosSinCache.Any())
        {
            var stocks = await QueryStockFisicoDepositos(db, depositos, articulosSinCache)
                .ToListAsync();

            // Paso 3: Cachear los resultados individualmente
            foreach (var stock in stocks)
            {
                // The key uses Codart as returned by the grouping; a movement with a null code
                // groups under an empty string, which gets its own key.
                var cacheKey = ClaveFisico(prefijoBase, stock.Codart, depoKey);
                var cacheValue = new Dictionary<string, decimal> { { "value", stock.Cantidad } };

                await cacheService.SetAsync(cacheKey, cacheValue, duration);
                // Database results overwrite nothing from step 1, because only items that missed
                // the cache, or all items when ignoring it, are in this query.
                resultado[stock.Codart] = stock.Cantidad;
            }

            // Paso 4: Los que no tienen movimientos = 0
            // También cacheamos los 0 (para evitar consultas repetidas)
            foreach (var codart in articulosSinCache)
            {
                // Items with no movements produce no group in the query, so they are filled here
                // with zero and cached too, so later calls are not sent back to the database.
                if (!resultado.ContainsKey(codart))
                {
                    var cacheKey = ClaveFisico(prefijoBase, codart, depoKey);
                    var cacheValue = new Dictionary<string, decimal> { { "value", 0m } };

                    await cacheService.SetAsync(cacheKey, cacheValue, duration);
                    resultado[codart] = 0;
                }
            }
        }

        return resultado;
    }
}
