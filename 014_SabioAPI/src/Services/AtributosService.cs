/*
 * Loads an article's attributes for the web, using the tenant alias taken from the user's "Alias"
 * claim. The cache is checked first. On a miss, the tenant database is queried, joining article
 * attribute values to attribute definitions and leaving out the chosen attribute numbers. The rows
 * are then filtered in memory by TieneValor to drop blank or zero-with-unit values, and the result
 * is cached for ten minutes. Failures are logged and yield an empty list that is not cached.
 */
using System.Net.Mime;
using System.Text.RegularExpressions;
using Comunes;
using Comunes.Models.AtributosArticulos;
using Comunes.Models.Stock;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SabioDbContext;
using AtributosArticulosModel = SabioDbContext.Atributos_ArticulosModel;
using AtributosModel = SabioDbContext.AtributosModel;

namespace SabioAPI.Services
{
    public class AtributosService : IAtributosService
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ICacheService _cacheService;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private static readonly TimeSpan CACHE_EXPIRATION_ATRIBUTOS = TimeSpan.FromMinutes(10);
        // Solo numérico + espacio + letras (sin dígitos en la unidad) y valor = 0 → no hay valor real que mostrar
        private static readonly Regex CeroConUnidad = new Regex(@"^[+-]?0+([.,]0+)?\s*[^\d]*$", RegexOptions.Compiled);
        private const string CACHE_PREFIX_ATRIBUTOS = "atributos:articulo:";

        public AtributosService(IHttpContextAccessor httpContextAccessor, ICacheService cacheService, ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _cacheService = cacheService;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        /// <summary>
        /// Obtiene los atributos con valor de un artículo en una sola consulta, excluyendo los números de atributo indicados.
        /// </summary>
        /// <param name="codart">Código del artículo</param>
        /// <param name="excluirNumerosAtributo">Números de atributo a excluir</param>
        public async Task<List<AtributosXArticuloModel>> ObtenerAtributosXArticuloWebAsync(string codart, IReadOnlyList<int>? excluirNumerosAtributo = null)
        {
            // Without an alias no tenant database can be chosen, so the method returns an empty
            // list and caches nothing.
            var alias = _contextAccessor.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(alias))
            {
                MyLogger.logger.Error("No se pudo identificar la empresa del usuario en ObtenerAtributosXArticuloWebAsync");
                return new List<AtributosXArticuloModel>();
            }
            HashSet<int>? excluirSet = excluirNumerosAtributo is { Count: > 0 }
                ? excluirNumerosAtributo.ToHashSet()
                : null;
            var suffix = AtributosNumerosQueryParser.ToCacheSuffix(excluirNumerosAtributo);
            // Example key: atributos:articulo:empresa1:A100:3,5 for article A100 excluding
            // attributes 3 and 5; with no exclusions the suffix is empty.
            var cacheKey = $"{CACHE_PREFIX_ATRIBUTOS}{alias}:{codart}{suffix}";
            var cacheados = await _cacheService.GetAsync<List<AtributosXArticuloModel>>(cacheKey);
            // An empty list is a valid cached value, so an article with no attributes is not
            // queried again until the entry expires.
            if (cacheados != null) return cacheados;
            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var atributosArticulosQuery = db.Atributos_Articulos.AsNoTracking().Where(x => x.Codart == codart && x.Valor != null && x.Valor.Trim() != "");
                if (excluirSet is { Count: > 0 })
                    atributosArticulosQuery = atributosArticulosQuery.Where(x => !excluirSet.Contains(x.Atributo));

                // This is an inner join, so values whose attribute number has no row in Atributos
                // are dropped.
                var joinedData = await atributosArticulosQuery
                .Join(
                    db.Atributos.AsNoTracking(),
                    aa => aa.Atributo,
                    a => a.Numero,
                    (aa, a) => new AtributosXArticuloModel()
                    {
                        CODART = aa.Codart,
                        NUMERO_ATRIBUTO = aa.Atributo,
                        NOMBRE_ATRIBUTO = a.Nombre ?? string.Empty,
                        VALOR_ATRIBUTO = aa.Valor ?? string.Empty
                    })
                .ToListAsync();

                // The regex check runs here, after the rows are materialised, because it is not
                // part of the database query.
                var filteredData = joinedData.Where(x => TieneValor(x.VALOR_ATRIBUTO)).ToList();

                await _cacheService.SetAsync(cacheKey, filteredData, CACHE_EXPIRATION_ATRIBUTOS);

                return filteredData;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener atributos por artículo con EF Core");
                return new List<AtributosXArticuloModel>();
            }
        }

        internal static bool TieneValor(string? valor)
            => !string.IsNullOrWhiteSpace(valor) && !CeroConUnidad.IsMatch(valor.Trim());
    }
}
