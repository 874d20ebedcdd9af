/*
 * Builds the product master list for the environment named by the caller's "Alias" claim. When the
 * environment's "MAESTROAPI" parameter holds SQL in Memo1, that SQL runs through Dapper on the
 * context's connection, and the rows are mapped by tolerant column-name matching. If that
 * parameter is missing or empty, or no row maps to a product with a code, it falls back to an EF
 * Core read of Articulos. That read is either one page or the whole catalogue fetched in
 * code-ordered batches. Failures come back inside the response DTO with Success false and an
 * ErrorModelDTO, not as exceptions.
 */
using System.Data;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using QuataTia.DTOs.MaestroProductos;
using Comunes;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using Dapper;
namespace SabioAPI.Services
{
    public class MaestroProductosService : IMaestroProductosService
    {

        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly ISistemaConfigService _sistemaConfigService;
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Batch size for the unpaged EF read. A batch shorter than this marks the end of the
        /// catalogue.
        /// </summary>
        private const int TandaMaestro = 5000;
        public MaestroProductosService(ISabioDbContextFactory sabioDbContextFactory, ISistemaConfigService sistemaConfigService, IHttpContextAccessor contextAccessor)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _sistemaConfigService = sistemaConfigService;
            _contextAccessor = contextAccessor;
        }

        public async Task<ObtenerMaestroProductosResponseDTO> ObtenerMaestroProductosAsync(bool conPaginacion = false, int page = 1)
        {
            var response = new ObtenerMaestroProductosResponseDTO();

            try
            {
                // Each step is null-conditional, so a missing HttpContext, user or claim gives
                // null and the 401 below. The lowercased alias picks both the parameter set and
                // the database context.
                string? alias = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                    {
                        ErrorTitle = "Unauthorized",
                        StatusCode = 401,
                        Detail = "No se pudo obtener el entorno del usuario. Asegúrese de que el usuario esté autenticado."
                    };

                    return response;
                }

                // The same dictionary goes on to EnviarFormaRegularAsync, which reads ARTXPAGINA
                // from it without fetching the parameters again.
                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);
                if (parametros.TryGetValue("MAESTROAPI", out var parametroSql))
                {
                    if (!string.IsNullOrEmpty(parametroSql?.Memo1))
                    {
                        string customSql = parametroSql.Memo1.Trim();
                        using var db = _sabioDbContextFactory.CreateDbContext(alias);

                        var conn = db.Database.GetDbConnection();
                        // Opens the connection only when it is not already open, because opening
                        // an already open DbConnection throws.
                        if (conn.State != ConnectionState.Open) await conn.OpenAsync();

                        // The custom SQL path returns every row it gets back. conPaginacion and
                        // page are used only in the EF path.
                        var rows = await conn.QueryAsync(customSql); // <- solo 1 argumento
                        var productos = MapDynamicToProductos(rows);

                        // Zero rows, or rows that all lack a usable code, end here with a warning
                        // and go on to the EF query.
                        if (productos.Count > 0)
                        {
                            response.maestroproductos.AddRange(productos);
                            response.Success = true;
                            return response;
                        }

                        Comunes.MyLogger.logger.Warning("MaestroProductos: Query custom no retornó registros. Cayendo a consulta EF Core.");
                    }
                }

                return await EnviarFormaRegularAsync(alias, response, parametros, conPaginacion, page);

            }
            catch (Exception ex)
            {
                // This catch covers claim, parameter and custom SQL failures, and reports
                // StatusCode 0. EnviarFormaRegularAsync catches its own errors.
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                {
                    ErrorTitle = "Error",
                    StatusCode = 0,
                    Detail = "Se produjo una excepcion al intentar consumir el service de codigos de barra."
                };
                Comunes.MyLogger.logger.Error(ex, "Error al intentar obtener el maestro de productos");
                return response;
            }
        }

        /// <summary>
        /// Dapper's non-generic rows can be cast to IDictionary&lt;string, object&gt;. Each DTO
        /// field tries its column aliases in order, and the first non-null value wins. For example,
        /// a row with "CodArticulo" and "Descripcion" but no CODIGO column fills codigo from
        /// CODARTICULO and descri from DESCRIPCION.
        /// </summary>
        private static List<MaestroProductosDTO> MapDynamicToProductos(IEnumerable<dynamic> rows)
        {
            var lista = new List<MaestroProductosDTO>();

            foreach (var r in rows)
            {
                var dict = (IDictionary<string, object>)r;

                // Normalizar nombres de columnas a ordinal-insensitive
                var normalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // If two columns differ only by case, the later one overwrites the earlier in the
                // normalized dictionary.
                foreach (var kv in dict)
                    normalized[kv.Key] = kv.Value;

                var item = new MaestroProductosDTO
                {
                    codigo = GetStr(normalized, "CODIGO", "CODARTICULO", "COD", "CODE", "ID") ?? "",
                    descri = GetStr(normalized, "DESCRI", "DESCRIPCION", "DESCRIPTION", "DESC", "NOMBRE") ?? "",
                    codbar = GetStr(normalized, "CODBAR", "CODIGOBARRA", "BARCODE", "EAN"),
                    codabr = GetStr(normalized, "CODABR", "CODIGOABREVIADO", "CODABREVIADO"),
                    unidad = GetStr(normalized, "UNIDAD", "UNIT", "UOM"),
                    conser = GetBool(normalized, "CONSER", "CONSERVA"),
                    nropack1 = GetStr(normalized, "NROPACK1") ?? "",
                    cantxpack1 = GetInt(normalized, "CANTXPACK1"),
                    nropack2 = GetStr(normalized, "NROPACK2") ?? "",
                    cantxpack2 = GetInt(normalized, "CANTXPACK2"),
                    nropack3 = GetStr(normalized, "NROPACK3") ?? "",
                    cantxpack3 = GetInt(normalized, "CANTXPACK3"),
                };

                // Rows whose code is missing or blank after trimming are dropped, so the caller's
                // Count check counts only rows that have a code.
                if (!string.IsNullOrWhiteSpace(item.codigo))
                    lista.Add(item);
            }

            return lista;
        }

        // Buscar columnas sin importar mayúsculas/minúsculas o alias comunes
        private static string? GetStr(Dictionary<string, object> dict, params string[] keys)
        {
            // The order of keys sets the priority. A present but null value is skipped, and the
            // next alias is tried.
            foreach (var key in keys)
            {
                if (dict.TryGetValue(key, out var val) && val != null)
                    return val.ToString()?.Trim();
            }
            return null;
        }

        private static int GetInt(Dictionary<string, object> dict, params string[] keys)
        {
            foreach (var key in keys)
            {
                // Convert.ToInt32 rounds fractional numbers to even (2.5 gives 2). It throws on
                // non-numeric text or overflow, and that exception reaches the caller's catch. A
                // missing column yields 0.
                if (dict.TryGetValue(key, out var val) && val != null)
                    return Convert.ToInt32(val);
            }
            return 0;
        }

        private static bool? GetBool(Dictionary<string, object> dict, params string[] keys)
        {
            foreach (var key in keys)
            {
                // Convert.ToBoolean accepts booleans, numbers (nonzero is true) and "True"/"False"
                // text. Other text throws. An absent column returns null, which stays distinct
                // from false.
                if (dict.TryGetValue(key, out var val) && val != null)
                    return Convert.ToBoolean(val);
            }
            return null;
        }

        /// <summary>
        /// Fills and returns the response object it is given. The projection is an expression tree,
        /// so EF translates it into the SELECT rather than loading whole entities.
        /// </summary>
        internal async Task<ObtenerMaestroProductosResponseDTO> EnviarFormaRegularAsync(string alias, ObtenerMaestroProductosResponseDTO response, Dictionary<string, ParametrosModel> parametros, bool conPaginacion = false, int page = 1)
        {
            try
            {
                using (var db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // No change tracking, because the entities are only read and projected.
                    var articulos = db.Articulos
                        .AsNoTracking();

                    // Proyección compartida (código → DTO). Funciona en traducción SQL de EF.
                    System.Linq.Expressions.Expression<Func<ArticulosModel, MaestroProductosDTO>> aDto = p => new MaestroProductosDTO
                    {
                        codigo      = p.Codigo,
                        descri      = p.Descri ?? string.Empty,
                        codabr      = p.Codabr,
                        codbar      = p.Codbar,
                        unidad      = p.Unidad.ToString(),
                        conser      = p.Conser == true,
                        nropack1    = p.Nropack1 ?? "",
                        cantxpack1  = p.Cantxpack1 ?? 0,
                        nropack2    = p.Nropack2 ?? "",
                        cantxpack2  = p.Cantxpack2 ?? 0,
                        nropack3    = p.Nropack3 ?? "",
                        cantxpack3  = p.Cantxpack3 ?? 0
                    };

                    // Paging needs both the flag and an ARTXPAGINA parameter. With the flag set
                    // but no parameter, the full batched read runs.
                    if (conPaginacion && parametros.TryGetValue("ARTXPAGINA", out var paramPaginacion))
                    {
                        // A null parameter or null Numer1 falls back to 100, and the cast
                        // truncates any fraction. With page 3 and 100 per page, Skip is 200 and
                        // Take is 100.
                        int paginacion = (int)(paramPaginacion?.Numer1 ?? 100);

                        // This page query is ordered by code, so each page is a stable, contiguous
                        // range of products.
                        response.maestroproductos = await articulos
                            .OrderBy(p => p.Codigo)
                            .Select(aDto)
                            .Skip((page - 1) * paginacion)
                            .Take(paginacion)
                            .ToListAsync();
                    }
                    else
                    {
                        // Sin paginación: tandas por cursor (evita Skip)
                        var cat = new List<MaestroProductosDTO>();
                        // Keyset cursor. Each batch after the first takes only codes greater than
                        // the last code of the previous batch, and comparison and ordering both
                        // run in the database. With 12000 articles the batches are 5000, 5000 and
                        // 2000. With exactly 10000, a third query returns 0 rows and ends the
                        // loop.
                        string? cursorCodigo = null;

                        while (true)
                        {
                            var tandaQuery = cursorCodigo == null
                                ? articulos
                                : articulos.Where(p => string.Compare(p.Codigo, cursorCodigo) > 0);

                            var tanda = await tandaQuery
                                .OrderBy(p => p.Codigo)
                                .Take(TandaMaestro)
                                .Select(aDto)
                                .ToListAsync();

                            cat.AddRange(tanda);

                            if (tanda.Count < TandaMaestro) break;
                            // The cursor comes from the DTO's codigo, which the projection copies
                            // unchanged from p.Codigo.
                            cursorCodigo = tanda[^1].codigo;
                        }

                        response.maestroproductos = cat;
                    }

                    response.Success = true;
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Database or translation failures here report 500 through the same response
                // object the caller passed in.
                response.Success = false;
                response.Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                {
                    ErrorTitle = "Internal Server Error",
                    StatusCode = 500,
                    Detail = "Se produjo un error al procesar la solicitud."
                };
                MyLogger.logger.Error(ex, "Maestro de productos: no se pudo leer de la base");
                return response;
            }
        }
    }
}
