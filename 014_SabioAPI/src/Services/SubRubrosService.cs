/*
 * Reads subrubro records for the company named by the current user's "Alias" claim. The alias is
 * lowercased and passed to the context factory, which opens that company's database. The list
 * method returns all rows sorted by name. The single-item method does not run its argument as SQL;
 * it only pattern-matches it for a number or rubro filter. Both methods log a failure and then
 * return an empty list or null. Rows are mapped to the shared Subrubro model.
 */
using Comunes;
using Comunes.Models.Stock;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using System.Text.RegularExpressions;

namespace SabioAPI.Services
{
    public class SubRubrosService : ISubRubrosService
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;

        public SubRubrosService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory)
        {
            _contextAccessor = httpContextAccessor;
            _sabioDbContextFactory = sabioDbContextFactory;
        }

        /// <summary>
        /// A missing alias and a query exception both yield an empty list, so callers cannot tell a
        /// failure from a company that has no subrubros.
        /// </summary>
        public async Task<List<Subrubro>> ObtenerSubRubrosAsync()
        {
            try
            {
                string? alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerSubRubrosAsync");
                    return new List<Subrubro>();
                }

                // The context is disposed when the method ends, so rows are fully read with
                // ToListAsync before mapping.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var items = await db.Subrubros_Art
                    .AsNoTracking()
                    .OrderBy(s => s.Nombre)
                    .ToListAsync();

                return items.Select(ToSubrubro).ToList();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener los subrubros");
                return new List<Subrubro>();
            }
        }

        /// <summary>
        /// The "NUMERO = n" form is checked before "RUBRO = n", matching case-insensitively. So
        /// "RUBRO = 2 AND NUMERO = 7" looks up subrubro 7 and ignores the rubro. Any other text is
        /// logged and gives null.
        /// </summary>
        public async Task<Subrubro?> ObtenerSubRubroAsync(string where)
        {
            try
            {
                string? alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa en ObtenerSubRubroAsync");
                    return null;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                if (TryParseNumeroIgual(where, out int numInt))
                {
                    var one = await db.Subrubros_Art
                        .AsNoTracking()
                        .FirstOrDefaultAsync(s => s.Numero == (short)numInt);
                    return one == null ? null : ToSubrubro(one);
                }

                // Only the subrubro with the lowest Numero in the rubro is returned. For example,
                // rubro 3 with subrubros 12 and 5 gives 5.
                if (TryParseRubroIgual(where, out short rubro))
                {
                    var first = await db.Subrubros_Art
                        .AsNoTracking()
                        .Where(s => s.Rubro == rubro)
                        .OrderBy(s => s.Numero)
                        .FirstOrDefaultAsync();
                    return first == null ? null : ToSubrubro(first);
                }

                MyLogger.logger.Warning("ObtenerSubRubroAsync: predicado no soportado o vacío: {Where}", where ?? "");
                return null;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener el subrubro");
                return null;
            }
        }

        /// <summary>
        /// A null Nombre becomes an empty string, so callers get a non-null name.
        /// </summary>
        private static Subrubro ToSubrubro(Subrubros_ArtModel s) => new Subrubro
        {
            Numero = s.Numero,
            Nombre = s.Nombre ?? "",
            Rubro = s.Rubro
        };

        private static bool TryParseNumeroIgual(string? where, out int numero)
        {
            numero = 0;
            if (string.IsNullOrWhiteSpace(where))
            {
                return false;
            }

            // The pattern is unanchored, so surrounding text is ignored. Only digits are accepted,
            // so a negative value never matches, and a value too large for int makes the method
            // return false.
            Match m = Regex.Match(where.Trim(), @"(?i)NUMERO\s*=\s*(\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out numero);
        }

        private static bool TryParseRubroIgual(string? where, out short rubro)
        {
            rubro = 0;
            if (string.IsNullOrWhiteSpace(where))
            {
                return false;
            }

            Match m = Regex.Match(where.Trim(), @"(?i)RUBRO\s*=\s*(\d+)");
            // short.TryParse rejects values above 32767, returning false so the caller logs the
            // predicate as unsupported.
            return m.Success && short.TryParse(m.Groups[1].Value, out rubro);
        }
    }
}
