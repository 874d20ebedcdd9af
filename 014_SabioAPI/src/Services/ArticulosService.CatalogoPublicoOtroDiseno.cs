/*
 * Returns one page of the public catalogue from the database chosen by alias, together with a
 * total count. It takes one of three paths, checked in order: an explicit list of article codes, a
 * word search, or a plain brand listing. If none applies, or if anything throws, it returns an
 * empty list with total 0.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using SabioAPI.Interfaces;
using SabioDbContext;
using System.Data.Common;
using System.Text.Json;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        public async Task<(List<ArticuloPublicoDTO> items, int total)> ObtenerCatalogoPublicoAsync(
            string? alias,
            int? marcaNumero,
            string? queryFallback,
            List<string>? codarts,
            int page,
            int pageSize)
        {
            try
            {
                using var ctx = _sabioDbContextFactory.CreateDbContext(alias);
                var query = QueryCatalogo(ctx, null);

                // The brand filter is added before the paths branch, so it also narrows the
                // code-list and word-search results.
                if (marcaNumero is int mMarca && mMarca > 0)
                    query = query.Where(x => x.Marca == mMarca);

                // El orden de los codarts recibidos se respeta en el resultado.
                if (codarts != null && codarts.Count > 0)
                {
                    // The total is the number of requested codes, not the number found, so codes
                    // that are missing or excluded by brand still count. For example, 25 codes
                    // with page 3 and pageSize 10 skip 20 and take 5.
                    var total = codarts.Count;
                    var pageCodarts = codarts.Skip((page - 1) * pageSize).Take(pageSize).ToList();
                    // A page past the end returns total 0 rather than the list length.
                    if (pageCodarts.Count == 0)
                        return (new List<ArticuloPublicoDTO>(), 0);

                    var codartSet = new HashSet<string>(pageCodarts, StringComparer.OrdinalIgnoreCase);
                    var rows = await query
                        .Where(x => codartSet.Contains(x.Codart))
                        .Select(x => new ArticuloPublicoDTO(x.Codart, x.Descri, x.Nommar, x.Nomrub, x.Numimg ?? 0, x.Numimg_Size ?? 0L))
                        .ToListAsync();

                    // This rebuilds the page in the caller's code order with a case-insensitive
                    // match. Codes with no row are dropped, so a page can hold fewer than pageSize
                    // items.
                    var ordenados = pageCodarts
                        .Select(cd => rows.FirstOrDefault(r => r.Codart.Equals(cd, StringComparison.OrdinalIgnoreCase)))
                        .Where(r => r != null)
                        .ToList();

                    return (ordenados!, total);
                }

                // Búsqueda por palabras (Fallback)
                if (!string.IsNullOrWhiteSpace(queryFallback))
                {
                    // The search text is uppercased and split on spaces, and terms shorter than 2
                    // characters are discarded. For example, "a tornillo 8mm" yields TORNILLO and
                    // 8MM. If every term is discarded, no filter is added.
                    var terminos = queryFallback.Trim().ToUpper()
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Where(t => t.Length >= 2)
                        .ToList();

                    // Each term adds its own Where, so every term must match, while within a term
                    // any one of the listed fields may match.
                    foreach (var termino in terminos)
                    {
                        query = query.Where(x =>
                            EF.Functions.Like(x.Codart, $"%{termino}%") ||
                            (x.Descri != null && EF.Functions.Like(x.Descri, $"%{termino}%")) ||
                            (x.Codbar != null && EF.Functions.Like(x.Codbar, $"%{termino}%")) ||
                            (x.Nommar != null && EF.Functions.Like(x.Nommar, $"%{termino}%")) ||
                            (x.Nomrub != null && EF.Functions.Like(x.Nomrub, $"%{termino}%")) ||
                            (x.Nomsub != null && EF.Functions.Like(x.Nomsub, $"%{termino}%")));
                    }

                    // Counting before Skip/Take gives the total across all pages.
                    var total = await query.CountAsync();
                    var skip = (page - 1) * pageSize;
                    // Sorting by Nivel_Destacado descending, then by Codart, gives a deterministic
                    // order, so pages do not overlap.
                    var rows = await query
                        .OrderByDescending(x => x.Nivel_Destacado)
                        .ThenBy(x => x.Codart)
                        .Skip(skip)
                        .Take(pageSize)
                        .Select(x => new ArticuloPublicoDTO(x.Codart, x.Descri, x.Nommar, x.Nomrub, x.Numimg ?? 0, x.Numimg_Size ?? 0L))
                        .ToListAsync();

                    return (rows, total);
                }

                // Listado por marca (sin query)
                if (marcaNumero.HasValue && marcaNumero.Value > 0)
                {
                    var total = await query.CountAsync();
                    var skip = (page - 1) * pageSize;
                    var rows = await query
                        .OrderByDescending(x => x.Nivel_Destacado)
                        .ThenBy(x => x.Codart)
                        .Skip(skip)
                        .Take(pageSize)
                        .Select(x => new ArticuloPublicoDTO(x.Codart, x.Descri, x.Nommar, x.Nomrub, x.Numimg ?? 0, x.Numimg_Size ?? 0L))
                        .ToListAsync();
                    return (rows, total);
                }

                return (new List<ArticuloPublicoDTO>(), 0);
            }
            catch (Exception ex)
            {
                // The alias is logged to identify which database failed.
                MyLogger.logger.Error(ex, "ObtenerCatalogoPublicoAsync: error alias={Alias}", alias);
                return (new List<ArticuloPublicoDTO>(), 0);
            }
        }
    }
}
