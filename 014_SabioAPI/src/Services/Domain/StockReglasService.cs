using Microsoft.EntityFrameworkCore;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain {
    /// <summary>
    /// Servicio de dominio para consulta de stock aEgresar y aIngresar
    /// desde el contexto de Reglas de Negocio
    /// </summary>
    public class StockReglasService : IStockReglasService {
        
        /// <summary>
        /// Construye la consulta LINQ base para obtener datos de V_STKEGR
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Código de depósito (0 = todos)</param>
        /// <param name="codigosArticulos">Lista de códigos de artículos a filtrar (null = todos)</param>
        /// <param name="fechaDesde">Fecha desde (null = sin límite)</param>
        /// <returns>IQueryable con filtros aplicados</returns>
        public IQueryable<V_StkegrModel> QueryStockAEgresar(
            SabioDbContext.SabioDbContext db,
            short deposito = 0,
            List<string> codigosArticulos = null,
            DateTime? fechaDesde = null)
        {
            // AsNoTracking fits because these rows are only read and summed. No entity from the
            // view is attached to the context.
            IQueryable<V_StkegrModel> query = db.V_Stkegr.AsNoTracking();

            // Filtrar por depósito si se especifica
            if (deposito > 0)
            {
                query = query.Where(v => v.Deposi == deposito);
            }

            // Filtrar por fecha desde
            if (fechaDesde != null)
            {
                // Only the date part is kept, so the first day counts in full. A value at 15:30
                // becomes 00:00 of that day, and earlier rows on that day still match.
                DateTime desde = fechaDesde.Value.Date;
                query = query.Where(v => v.Fecha >= desde);
            }

            // Filtrar por códigos de artículo con optimización para código único
            if (codigosArticulos != null && codigosArticulos.Count == 1)
            {
                // Optimización: Para un solo código, usar igualdad simple
                string codartUnico = codigosArticulos[0];
                // The code is copied into a local so the lambda captures a single string instead
                // of the list. EF Core then sends it as one parameter.
                query = query.Where(v => v.Codart == codartUnico);
            }
            else if (codigosArticulos != null && codigosArticulos.Count > 0)
            {
                // Para múltiples códigos, usar Contains
                query = query.Where(v => v.Codart != null && codigosArticulos.Contains(v.Codart));
            }

            // Nothing runs here. The query executes only when the caller enumerates it, so further
            // filters or grouping still translate to SQL.
            return query;
        }

        /// <summary>
        /// Construye la consulta LINQ base para obtener datos de V_STKING (stock a ingresar)
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Depósito específico (0 = todos)</param>
        /// <param name="codigosArticulos">Lista de códigos de artículos (null = todos)</param>
        /// <param name="fechaDesde">Fecha mínima para filtrar (null = sin filtro)</param>
        /// <returns>IQueryable con filtros aplicados</returns>
        public IQueryable<V_StkingModel> QueryStockAIngresar(
            SabioDbContext.SabioDbContext db,
            short deposito = 0,
            List<string> codigosArticulos = null,
            DateTime? fechaDesde = null)
        {
            IQueryable<V_StkingModel> query = db.V_Stking.AsNoTracking();

            // Filtrar por depósito si se especifica
            if (deposito > 0)
            {
                query = query.Where(v => v.Deposi == deposito);
            }

            // Filtrar por fecha desde
            if (fechaDesde != null)
            {
                // Same truncation as in QueryStockAEgresar: the first day is included from 00:00.
                DateTime desde = fechaDesde.Value.Date;
                query = query.Where(v => v.Fecha >= desde);
            }

            // Filtrar por códigos de artículo con optimización para código único
            if (codigosArticulos != null && codigosArticulos.Count == 1)
            {
                // Optimización: Para un solo código, usar igualdad simple
                string codartUnico = codigosArticulos[0];
                query = query.Where(v => v.Codart == codartUnico);
            }
            else if (codigosArticulos != null && codigosArticulos.Count > 0)
            {
                // Para múltiples códigos, usar Contains
                query = query.Where(v => v.Codart != null && codigosArticulos.Contains(v.Codart));
            }

            return query;
        }

        /// <summary>
        /// Construye la consulta LINQ base para obtener datos de V_Reglas_Art
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Depósito específico (0 = todos)</param>
        /// <param name="codigosArticulos">Lista de códigos de artículos (null = todos)</param>
        /// <param name="fechaDesde">Fecha mínima para filtrar (null = sin filtro)</param>
        /// <returns>IQueryable con filtros aplicados</returns>
        public IQueryable<V_Reglas_ArtModel> QueryReglasArticulos(
            SabioDbContext.SabioDbContext db,
            short deposito = 0,
            List<string> codigosArticulos = null,
            DateTime? fechaDesde = null)
        {
            IQueryable<V_Reglas_ArtModel> query = db.V_Reglas_Art.AsNoTracking();

            // Filtrar por depósito si se especifica
            if (deposito > 0)
            {
                query = query.Where(v => v.Deposi == deposito);
            }

            // Filtrar por fecha desde
            if (fechaDesde != null)
            {
                // Same truncation: a time of day in fechaDesde never excludes rows from that same
                // day.
                DateTime desde = fechaDesde.Value.Date;
                query = query.Where(v => v.Fecha >= desde);
            }

            // Filtrar por códigos de artículo con optimización para código único
            if (codigosArticulos != null && codigosArticulos.Count == 1)
            {
                // Optimización: Para un solo código, usar igualdad simple
                string codartUnico = codigosArticulos[0];
                query = query.Where(v => v.Codart == codartUnico);
            }
            else if (codigosArticulos != null && codigosArticulos.Count > 0)
            {
                // Para múltiples códigos, usar Contains
                query = query.Where(v => v.Codart != null && codigosArticulos.Contains(v.Codart));
            }

            return query;
        }

        /// <summary>
        /// Obtiene agregación de stock comprometido (aEgresar) por artículo
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Código de depósito (0 = todos)</param>
        /// <param name="codigosArticulos">Lista de códigos de artículos a filtrar (null = todos)</param>
        /// <param name="fechaDesde">Fecha desde (null = sin límite)</param>
        /// <returns>IQueryable con DTOs de stock agrupado por artículo</returns>
        public IQueryable<StockPorArticuloDto> QueryStockComprometidoPorArticulo(
            SabioDbContext.SabioDbContext db,
            short deposito = 0,
            List<string> codigosArticulos = null,
            DateTime? fechaDesde = null)
        {
            // The same deposit, code and date filters as QueryStockAEgresar apply before grouping,
            // with deposit 0 meaning all deposits.
            IQueryable<V_StkegrModel> queryBase = QueryStockAEgresar(db, deposito, codigosArticulos, fechaDesde);

            // Agrupar por código de artículo y sumar cantidades, proyectando a DTO
            // Traducible por EF Core a SQL: SELECT Codart, SUM(Saldo) FROM V_STKEGR ... GROUP BY Codart
            return queryBase
                .GroupBy(v => v.Codart)
                .Select(g => new StockPorArticuloDto
                {
                    Codart = g.Key,
                    Cantidad = g.Sum(v => v.Saldo ?? 0)
                });
        }

        /// <summary>
        /// Obtiene agregación de stock a ingresar desde V_Stking por artículo
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Código de depósito (0 = todos)</param>
        /// <param name="codigosArticulos">Lista de códigos de artículos a filtrar (null = todos)</param>
        /// <param name="fechaDesde">Fecha desde (null = sin límite)</param>
        /// <returns>IQueryable con DTOs de stock agrupado por artículo</returns>
        public IQueryable<StockPorArticuloDto> QueryStockAIngresarPorArticulo(
            SabioDbContext.SabioDbContext db,
            short deposito = 0,
            List<string> codigosArticulos = null,
            DateTime? fechaDesde = null)
        {
            // Filtering happens before grouping, so the NC/CO sums only cover the rows that pass
            // the deposit, code and date filters.
            IQueryable<V_StkingModel> queryBase = QueryStockAIngresar(db, deposito, codigosArticulos, fechaDesde);
            
            // Traducible por EF Core a SQL: SELECT Codart, SUM(CASE WHEN Tipo_Mov='NC' THEN Saldo ELSE 0 END), SUM(CASE WHEN Tipo_Mov='CO' THEN Saldo ELSE 0 END) FROM V_STKING ... GROUP BY Codart
            return queryBase
                .GroupBy(v => v.Codart)
                .Select(g => new
                {
                    Codart = g.Key,
                    // NC = No Contables
                    NoContables = g.Sum(v => v.Tipo_Mov == "NC" ? (v.Saldo ?? 0) : 0),
                    // CO = Contables
                    Contables = g.Sum(v => v.Tipo_Mov == "CO" ? (v.Saldo ?? 0) : 0)
                })
                .Select(x => new StockPorArticuloDto
                {
                    Codart = x.Codart,
                    // Cantidad = solo las partes positivas de NoContables y Contables
                    Cantidad = (x.NoContables > 0 ? x.NoContables : 0) + (x.Contables > 0 ? x.Contables : 0)
                });
        }

        /// <summary>
        /// Obtiene agregación de stock comprometido (aEgresar) por artículo para múltiples depósitos
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="depositos">Lista de códigos de depósitos a filtrar (null o vacía = resultado vacío)</param>
        /// <param name="codigosArticulos">Lista de códigos de artículos a filtrar (null = todos)</param>
        /// <returns>IQueryable con DTOs de stock agrupado por artículo</returns>
        public IQueryable<StockPorArticuloDto> QueryStockComprometidoDepositos(
            SabioDbContext.SabioDbContext db,
            List<short> depositos,
            List<string> codigosArticulos = null)
        {
            // Validar que la lista de depósitos no esté vacía
            if (depositos == null || !depositos.Any())
            {
                // The empty result is an in-memory sequence and is not built from db. Callers get
                // no rows without a database round trip.
                return Enumerable.Empty<StockPorArticuloDto>().AsQueryable();
            }

            // Unlike QueryStockAEgresar, this query has no date filter, so all dates are summed.
            // Deposit 0 has no "all" meaning here and only matches rows whose Deposi is 0.
            IQueryable<V_StkegrModel> query = db.V_Stkegr.AsNoTracking();

            // Aplicar filtro de depósitos
            if (depositos.Count == 1)
            {
                // Optimización: Para un solo depósito, usar igualdad simple
                short depositoUnico = depositos[0];
                query = query.Where(v => v.Deposi == depositoUnico);
            }
            else
            {
                // Para múltiples depósitos, usar Contains
                query = query.Where(v => depositos.Contains(v.Deposi));
            }

            // Filtrar por códigos de artículo si se especifica
            if (codigosArticulos != null && codigosArticulos.Count == 1)
            {
                string codartUnico = codigosArticulos[0];
                query = query.Where(v => v.Codart == codartUnico);
            }
            else if (codigosArticulos != null && codigosArticulos.Count > 0)
            {
                query = query.Where(v => v.Codart != null && codigosArticulos.Contains(v.Codart));
            }

            // Agrupar por código de artículo y sumar cantidades, proyectando a DTO
            // Traducible por EF Core a SQL: SELECT Codart, SUM(Saldo) FROM V_STKEGR WHERE Deposi IN (...) ... GROUP BY Codart
            return query
                .GroupBy(v => v.Codart)
                .Select(g => new StockPorArticuloDto
                {
                    Codart = g.Key,
                    Cantidad = g.Sum(v => v.Saldo ?? 0)
                });
        }

        /// <summary>
        /// Genera la clave de cache para stock comprometido con isolation por base de datos
        /// </summary>
        /// <param name="prefijoBase">Prefijo de la base de datos (ej: "sabio:")</param>
        /// <param name="codart">Código de artículo</param>
        /// <param name="deposito">Código de depósito</param>
        /// <returns>Clave de cache isolated por base de datos</returns>
        public static string ClaveComprometido(string prefijoBase, string codart, short deposito)
        {
            // Example: prefix "sabio:", code "A1" and deposit 3 give
            // "sabio:stock_comprometido:A1:depo3". The prefix keeps entries from different
            // databases apart even when code and deposit are equal.
            return $"{prefijoBase}stock_comprometido:{codart}:depo{deposito}";
        }

        /// <summary>
        /// Obtiene stock comprometido con cache
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="codigosArticulos">Lista de códigos de artículos</param>
        /// <param name="deposito">Código de depósito</param>
        /// <param name="cacheService">Servicio de cache</param>
        /// <param name="cacheDuration">Duración del cache (opcional, default 5 minutos)</param>
        /// <param name="ignorarCache">Ignorar cache y forzar recálculo de todos los artículos</param>
        /// <returns>Diccionario con artículos como key y stock comprometido como value</returns>
        public async Task<Dictionary<string, decimal>> ObtenerStockComprometidoConCacheAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos,
            short deposito,
            ICacheService cacheService,
            TimeSpan? cacheDuration = null,
            bool ignorarCache = false)
        {
            // Validar parámetros de entrada
            if (codigosArticulos == null || !codigosArticulos.Any())
            {
                // A null or empty list returns an empty dictionary without touching the cache or
                // the database.
                return new Dictionary<string, decimal>();
            }

            // Without a duration, both hits and zero entries expire after 5 minutes. Stock changes
            // made in that window are not seen until then.
            TimeSpan duration = cacheDuration ?? TimeSpan.FromMinutes(5);
            Dictionary<string, decimal> resultado = new Dictionary<string, decimal>();
            
            // Prefijo de isolation por base de datos
            string prefijoBase = CachePorBase.Prefijo(db);

            // Verificar cache para cada artículo (si no se ignora el cache)
            List<string> articulosSinCache;
            // Skipping the cache only skips the reads. The fresh values are still written back
            // below, which refreshes the entries for every requested code.
            if (ignorarCache)
            {
                // Si se ignora el cache, todos los artículos van a DB
                articulosSinCache = new List<string>(codigosArticulos);
            }
            else
            {
                // Verificar cache con prefijo de isolation por BD
                articulosSinCache = new List<string>();

                foreach (string codart in codigosArticulos)
                {
                    // Clave de cache con prefijo de isolation: "{prefijoBase}stock_comprometido:{codart}:depo{deposito}"
                    string cacheKey = ClaveComprometido(prefijoBase, codart, deposito);
                    // Each code costs one cache read, done one after another. Long code lists mean
                    // as many round trips to the cache before the database is queried.
                    Dictionary<string, decimal> cachedValue = await cacheService.GetAsync<Dictionary<string, decimal>>(cacheKey);

                    // An entry counts as a hit only if it holds the "value" key. Anything else
                    // stored under the same key falls through to a database read and is then
                    // overwritten.
                    if (cachedValue != null && cachedValue.ContainsKey("value"))
                    {
                        // Cache hit
                        resultado[codart] = cachedValue["value"];
                    }
                    else
                    {
                        // Cache miss - agregar a lista para consultar
                        articulosSinCache.Add(codart);
                    }
                }
            }

            // Consultar base de datos para artículos sin cache
            if (articulosSinCache.Any())
            {
                // The deposit passes straight through, so 0 sums across all deposits. It is cached
                // under its own "depo0" key, apart from the per-deposit entries.
                List<StockPorArticuloDto> stockData = await QueryStockComprometidoPorArticulo(db, deposito, articulosSinCache)
                    .ToListAsync();

                // Guardar resultados en cache con prefijo de isolation por BD
                foreach (StockPorArticuloDto stock in stockData)
                {
                    // Clave de cache con prefijo: "{prefijoBase}stock_comprometido:{codart}:depo{deposito}"
                    string cacheKey = ClaveComprometido(prefijoBase, stock.Codart, deposito);
                    // Guardar Dictionary con estructura consistente para cache tipado
                    Dictionary<string, decimal> cacheValue = new Dictionary<string, decimal> { { "value", stock.Cantidad } };
                    await cacheService.SetAsync(cacheKey, cacheValue, duration);
                    // The dictionary is keyed by the Codart returned from the view. A group with a
                    // null Codart cannot occur, because the code filter only keeps rows that match
                    // a requested code.
                    resultado[stock.Codart] = stock.Cantidad;
                }

                // Agregar artículos sin stock con valor 0
                foreach (string codart in articulosSinCache)
                {
                    // Codes with no rows in V_STKEGR produce no group, so they are cached as 0
                    // here. Otherwise every later call would miss the cache and query the database
                    // again for them.
                    if (!resultado.ContainsKey(codart))
                    {
                        // Clave de cache para artículos sin stock también con prefijo
                        string cacheKey = ClaveComprometido(prefijoBase, codart, deposito);
                        // Cache también los artículos sin stock con Dictionary
                        Dictionary<string, decimal> emptyCacheValue = new Dictionary<string, decimal> { { "value", 0m } };
                        // The zero is stored with the same "value" structure as real sums, so the
                        // hit check above treats it as a normal value.
                        await cacheService.SetAsync(cacheKey, emptyCacheValue, duration);
                        resultado[codart] = 0m;
                    }
                }
            }

            // Every requested code ends up as a key, with a cached value, a summed value or 0.
            // Repeated codes in the input collapse to one key.
            return resultado;
        }
    }
}
