using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Builds stock-to-leave, stock-to-enter and article-rule queries. Every method takes the
    /// DbContext for the right alias, because the views read the data of that branch database. The
    /// query methods return IQueryable, so filtering and aggregation are deferred and run in SQL
    /// when the caller enumerates. Deposit 0 means all deposits, and a null article list means all
    /// articles. The per-article and multi-deposit variants aggregate with SUM, so each article
    /// appears once instead of once per view row. The cached method keeps results for five minutes
    /// unless another duration is given, so figures can lag behind new movements unless
    /// ignorarCache is set to true.
    /// </summary>
    public interface IStockReglasService
    {
        // ========== QUERY METHODS ==========

        /// <summary>
        /// Query base de vista de stock a egresar con filtros opcionales
        /// </summary>
        /// <param name="db">Contexto de base de datos CON el alias correcto</param>
        /// <param name="deposito">Número de depósito (0 = TODOS, subconsultas correlacionadas)</param>
        /// <param name="codigosArticulos">Códigos de artículos a filtrar (null = TODOS)</param>
        /// <param name="fechaDesde">Filtro adicional por f_emision (null = sin límite)</param>
        IQueryable<V_StkegrModel> QueryStockAEgresar(SabioDbContext.SabioDbContext db, short deposito = 0, List<string>? codigosArticulos = null, DateTime? fechaDesde = null);

        /// <summary>
        /// Query base de vista de mercadería a ingresar con filtros opcionales
        /// </summary>
        /// <param name="db">Contexto de base de datos CON el alias correcto</param>
        /// <param name="deposito">Número de depósito (0 = TODOS, subconsultas correlacionadas)</param>
        /// <param name="codigosArticulos">Códigos de artículos a filtrar (null = TODOS)</param>
        /// <param name="fechaDesde">Filtro adicional por fecha (null = sin límite)</param>
        IQueryable<V_StkingModel> QueryStockAIngresar(SabioDbContext.SabioDbContext db, short deposito = 0, List<string>? codigosArticulos = null, DateTime? fechaDesde = null);

        /// <summary>
        /// Query base de vista de reglas de artículos con filtros opcionales
        /// </summary>
        /// <param name="db">Contexto de base de datos CON el alias correcto</param>
        /// <param name="deposito">Número de depósito (0 = TODOS)</param>
        /// <param name="codigosArticulos">Códigos de artículos a filtrar (null = TODOS)</param>
        /// <param name="fechaDesde">Filtro adicional por fecha (null = sin límite)</param>
        IQueryable<V_Reglas_ArtModel> QueryReglasArticulos(SabioDbContext.SabioDbContext db, short deposito = 0, List<string>? codigosArticulos = null, DateTime? fechaDesde = null);

        // ========== QUERY METHODS POR ARTÍCULO (Sustituyen SQL de VFP) ==========

        /// <summary>
        /// Query AGGREGADO de stock COMPROMETIDO por artículo (sustituye SQL VFP stkegr)
        /// Evita duplicados usando SUM agregado, NO usa subconsultas correlacionadas
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Número de depósito (0 = TODOS)</param>
        /// <param name="codigosArticulos">Códigos de artículos a filtrar (null = TODOS)</param>
        /// <param name="fechaDesde">Filtro adicional por f_emision (null = sin límite)</param>
        IQueryable<StockPorArticuloDto> QueryStockComprometidoPorArticulo(SabioDbContext.SabioDbContext db, short deposito = 0, List<string>? codigosArticulos = null, DateTime? fechaDesde = null);

        /// <summary>
        /// Query AGGREGADO de stock A INGRESAR por artículo (sustituye SQL VFP STKING)
        /// Usa SUM AGREGADO para evitar duplicados
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Número de depósito (0 = TODOS)</param>
        /// <param name="codigosArticulos">Códigos de artículos a filtrar (null = TODOS)</param>
        /// <param name="fechaDesde">Filtro adicional por fecha (null = sin límite)</param>
        IQueryable<StockPorArticuloDto> QueryStockAIngresarPorArticulo(SabioDbContext.SabioDbContext db, short deposito = 0, List<string>? codigosArticulos = null, DateTime? fechaDesde = null);

        // ========== MÉTODOS MULTI-DEPÓSITO (Batch) ==========

        /// <summary>
        /// Query de stock comprometido para MÚLTIPLES depósitos (agregado)
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="depositos">Lista de depósitos a incluir</param>
        /// <param name="codigosArticulos">Códigos de artículos a filtrar (null = TODOS)</param>
        IQueryable<StockPorArticuloDto> QueryStockComprometidoDepositos(SabioDbContext.SabioDbContext db, List<short> depositos, List<string>? codigosArticulos = null);

        /// <summary>
        /// Calcula stock comprometido de artículos CON CACHÉ
        /// Evita consultas complejas repetidas al servidor durante la misma sesión
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="codigosArticulos">Códigos de artículos a consultar</param>
        /// <param name="deposito">Número de depósito (0 = TODOS)</param>
        /// <param name="cacheService">Servicio de caché inyectado</param>
        /// <param name="cacheDuration">Duración del caché (null = 5 minutos)</param>
        /// <param name="ignorarCache">Si es true, ignora caché y consulta BD</param>
        /// <returns>Diccionario con CODART -> Stock Comprometido</returns>
        Task<Dictionary<string, decimal>> ObtenerStockComprometidoConCacheAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos,
            short deposito,
            ICacheService cacheService,
            TimeSpan? cacheDuration = null,
            bool ignorarCache = false);
    }
}
