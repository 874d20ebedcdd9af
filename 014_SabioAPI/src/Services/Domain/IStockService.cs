using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Physical stock is entries minus exits taken from the article-movements view. The query
    /// methods return IQueryable, and nothing runs until the caller enumerates. In the list
    /// parameters, null means no filter for that dimension. In the single-deposit methods, deposit
    /// 0 means all deposits. QueryStockFisicoPorArticulo counts movements up to today, while
    /// QueryStockFisicoAFecha stops at the given date. The cached method returns a dictionary keyed
    /// by article code. It holds values for five minutes when no duration is given, so recent
    /// movements may be missing unless ignorarCache is set to true.
    /// </summary>
    public interface IStockService
    {
        /// <summary>
        /// Query base para movimientos de artículos con filtros opcionales
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="depositos">Lista de depósitos a filtrar (null = todos)</param>
        /// <param name="fechaHasta">Fecha hasta (inclusive) para movimientos (null = sin límite)</param>
        /// <param name="codigosArticulos">Lista de códigos de artículo a filtrar (null = todos)</param>
        /// <param name="ubicaciones">Lista de ubicaciones a filtrar (null = todas)</param>
        /// <returns>Query de V_Mov_ArtModel</returns>
        IQueryable<V_Mov_ArtModel> QueryMovimientosArticulos(SabioDbContext.SabioDbContext db, List<short>? depositos = null, DateTime? fechaHasta = null, List<string>? codigosArticulos = null, List<int>? ubicaciones = null);

        /// <summary>
        /// Query para stock físico actual por artículo (suma de entradas - suma de salidas hasta HOY)
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="deposito">Número de depósito (0 = todos)</param>
        /// <returns>Query de StockPorArticuloDto con CODART y StockFisico</returns>
        IQueryable<StockPorArticuloDto> QueryStockFisicoPorArticulo(SabioDbContext.SabioDbContext db, short deposito = 0);

        /// <summary>
        /// Query para stock físico actual por artículo FILTRADO por fecha (hasta fecha especificada)
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="fecha">Fecha hasta la cual calcular el stock</param>
        /// <param name="deposito">Número de depósito (0 = todos)</param>
        /// <returns>Query de StockPorArticuloDto con CODART y StockFisico</returns>
        IQueryable<StockPorArticuloDto> QueryStockFisicoAFecha(SabioDbContext.SabioDbContext db, DateTime fecha, short deposito = 0);

        /// <summary>
        /// Query para stock físico de MÚLTIPLES artículos en MÚLTIPLES depósitos (batch)
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="depositos">Lista de depósitos a incluir (null = todos)</param>
        /// <param name="codigosArticulos">Lista de artículos a procesar (null = todos)</param>
        /// <returns>Query de StockPorArticuloDto con CODART, DEPO y StockFisico</returns>
        IQueryable<StockPorArticuloDto> QueryStockFisicoDepositos(SabioDbContext.SabioDbContext db, List<short>? depositos = null, List<string>? codigosArticulos = null);

        /// <summary>
        /// Calcula stock físico de artículos CON CACHÉ
        /// Evita consultas complejas repetidas al servidor durante la misma sesión
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="codigosArticulos">Códigos de artículos a consultar</param>
        /// <param name="depositos">Lista de depósitos a incluir (null = TODOS)</param>
        /// <param name="cacheService">Servicio de caché inyectado</param>
        /// <param name="cacheDuration">Duración del caché (null = 5 minutos)</param>
        /// <param name="ignorarCache">Si es true, ignora caché y consulta BD</param>
        /// <returns>Diccionario con CODART -> Stock Físico</returns>
        Task<Dictionary<string, decimal>> ObtenerStockFisicoConCacheAsync(
            SabioDbContext.SabioDbContext db,
            List<string> codigosArticulos,
            List<short> depositos,
            ICacheService cacheService,
            TimeSpan? cacheDuration = null,
            bool ignorarCache = false);
    }
}
