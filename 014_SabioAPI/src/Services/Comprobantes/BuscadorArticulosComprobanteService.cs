/*
 * Runs a paged free-text search over articles for a voucher and returns ProductoDTO rows.
 * BuscarAsync normalizes paging, opens the database named by the caller's lower-cased Alias claim,
 * and narrows articles by profile, web flag and attribute values. A single search term first tries
 * an exact code match. Otherwise every term must appear somewhere in the description or codes.
 * Both paths end in CompletarAsync, which adds the names and stock the request asks for with one
 * query per kind, so database exceptions are logged and returned as a failed response.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.Productos;

namespace SabioAPI.Services.Comprobantes
{
    using SabioDbContext;

    public sealed partial class BuscadorArticulosComprobanteService : ServiceErrorBase, IBuscadorArticulosComprobanteService
    {
        private ISabioDbContextFactory _dbFactory;
        private IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// A PageSize of zero or less falls back to PageSizeDefault, and larger values are capped
        /// at PageSizeMax.
        /// </summary>
        private const int PageSizeDefault = 20;
        private const int PageSizeMax = 50;
        /// <summary>
        /// FiltrarPerfil compares these to Articulos.Perfil; an article with PerfilAmbos passes
        /// both the sales and the purchases filter.
        /// </summary>
        private const short PerfilVentas = 1;
        private const short PerfilCompras = 2;
        private const short PerfilAmbos = 4;

        public BuscadorArticulosComprobanteService(ISabioDbContextFactory dbFactory, IHttpContextAccessor httpContextAccessor)
        {
            _dbFactory = dbFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        public async Task<BuscadorArticulosComprobanteResponseDTO> BuscarAsync(BuscadorArticulosComprobanteRequestDTO request)
        {
            request ??= new BuscadorArticulosComprobanteRequestDTO();
            // For example, Page 0 becomes 1, PageSize 200 becomes 50 and PageSize -3 becomes 20.
            int pagina = request.Page < 1 ? 1 : request.Page;
            int pageSize = request.PageSize <= 0 ? PageSizeDefault : Math.Min(request.PageSize, PageSizeMax);
            string query = request.Query?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(query))
                return Fallo(CreateParameterError("Indique un texto para buscar."));

            // The lower-cased Alias claim is the key the factory uses to open a database. A
            // missing HttpContext, user or claim ends as an unauthorized error before any query
            // runs.
            string? rawAlias = _httpContextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value;
            string? origen = rawAlias?.ToLower();
            if (string.IsNullOrEmpty(origen))
                return Fallo(CreateUnauthorizedError());

            List<string> terminos = ExtraerTerminos(query);
            // The query can be non-blank and still yield no terms, such as "+++", which becomes
            // only spaces; this returns an empty success page instead of querying.
            if (terminos.Count == 0)
                return Ok(pagina, pageSize, new List<ProductoDTO>(), 0);

            try
            {
                using SabioDbContext db = _dbFactory.CreateDbContext(origen!);

                IQueryable<ArticulosModel> baseQuery = FiltrarPerfil(db.Articulos.AsNoTracking(), request.EsCompras);
                if (request.SoloWeb)
                    baseQuery = baseQuery.Where(a => a.Vtaweb == true);

                List<string>? valores = request.ValoresDeAtributo;
                // Null means no attribute filter. An empty list makes Contains always false, so no
                // article passes.
                if (valores != null)
                {
                    // Keeps an article only if at least one of its attribute rows has a non-null
                    // value found in the list.
                    baseQuery = baseQuery.Where(a => db.Atributos_Articulos
                        .Any(aa => aa.Codart == a.Codigo && aa.Valor != null && valores.Contains(aa.Valor)));
                }

                // The exact path ignores the requested page and reports only the number of exact
                // matches as the total. It is used only when that number is above zero.
                if (terminos.Count == 1)
                {
                    List<FilaArt> exactos = await BuscarExactoAsync(baseQuery, terminos[0], pageSize);
                    if (exactos.Count > 0)
                        return await CompletarAsync(db, exactos, pagina, pageSize, exactos.Count, request);
                }

                // Reached with several terms, or with one term that had no exact match.
                BuscadorArticulosComprobanteResponseDTO contains = await BuscarContainingAsync(
                    db, baseQuery, terminos, pagina, pageSize, request);

                return contains;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "BuscadorArticulosComprobanteService.BuscarAsync");
                return Fallo(CreateGenericError("Error al buscar artículos.", ex));
            }
        }

        /// <summary>
        /// Narrows candidates in the database to codes, barcodes or Codabr values starting with the
        /// term, which is already upper-cased. It keeps at most 40 of them, then in memory keeps
        /// only those equal to the term after trimming, ignoring case. For example, term "AB1"
        /// keeps Codigo "AB1   " but drops "AB12". Matches beyond the first 40 candidates are never
        /// checked.
        /// </summary>
        private static async Task<List<FilaArt>> BuscarExactoAsync(IQueryable<ArticulosModel> query, string termino, int pageSize)
        {
            List<FilaArt> primero = await query
                .Where(a => a.Codigo.ToUpper().StartsWith(termino)
                    || (a.Codbar != null && a.Codbar.ToUpper().StartsWith(termino))
                    || (a.Codabr != null && a.Codabr.ToUpper().StartsWith(termino)))
                .Select(a => new FilaArt
                {
                    Codigo = a.Codigo,
                    Descri = a.Descri,
                    Codbar = a.Codbar,
                    Codabr = a.Codabr,
                    Subrub = a.Subrub,
                    Modelo = a.Modelo,
                    Tippro = a.Tippro
                })
                .Take(40)
                .ToListAsync();

            return primero
                .Where(a => EsExacto(a, termino))
                .Take(pageSize)
                .ToList();
        }

        /// <summary>
        /// Cada término tiene que aparecer, en cualquier orden, en la descripción o en alguno de los
        /// códigos; ordena por descripción y trae la página pedida con el total.
        /// </summary>
        private static async Task<BuscadorArticulosComprobanteResponseDTO> BuscarContainingAsync(
            SabioDbContext db,
            IQueryable<ArticulosModel> query,
            List<string> terminos,
            int pagina,
            int pageSize,
            BuscadorArticulosComprobanteRequestDTO request)
        {
            // Each term adds another Where, so the terms are ANDed. "TORN 8" needs both "TORN" and
            // "8", in any column and any order.
            foreach (string termino in terminos)
            {
                // Trace for "10%_A\": the backslash is doubled, then % and _ are removed, giving
                // "10A\\" and the pattern "%10A\\%". With "\\" as the escape character, the
                // doubled backslash matches one literal backslash.
                string patron = "%" + EscapeLike(termino) + "%";
                // Columns are upper-cased to line up with the upper-case terms; null description
                // or codes simply fail that branch.
                query = query.Where(a => (a.Descri != null && EF.Functions.Like(a.Descri.ToUpper(), patron, "\\"))
                    || EF.Functions.Like(a.Codigo.ToUpper(), patron, "\\")
                    || (a.Codbar != null && EF.Functions.Like(a.Codbar.ToUpper(), patron, "\\"))
                    || (a.Codabr != null && EF.Functions.Like(a.Codabr.ToUpper(), patron, "\\")));
            }

            // Counted before Skip/Take, so the total covers every match and not just the page.
            int total = await query.CountAsync();
            List<FilaArt> filas = await query
                .OrderBy(a => a.Descri).ThenBy(a => a.Codigo)
                .Skip((pagina - 1) * pageSize)
                .Take(pageSize)
                .Select(a => new FilaArt
                {
                    Codigo = a.Codigo,
                    Descri = a.Descri,
                    Codbar = a.Codbar,
                    Codabr = a.Codabr,
                    Subrub = a.Subrub,
                    Modelo = a.Modelo,
                    Tippro = a.Tippro
                })
                .ToListAsync();

            return await CompletarAsync(db, filas, pagina, pageSize, total, request);
        }

        /// <summary>
        /// Each lookup is optional and writes into the FilaArt rows in place, one query per kind,
        /// before the mapping to ProductoDTO.
        /// </summary>
        private static async Task<BuscadorArticulosComprobanteResponseDTO> CompletarAsync(
            SabioDbContext db,
            List<FilaArt> filas,
            int pagina,
            int pageSize,
            int totalCount,
            BuscadorArticulosComprobanteRequestDTO request)
        {
            // An empty page skips all lookups but still returns the given total.
            if (filas.Count == 0)
                return Ok(pagina, pageSize, new List<ProductoDTO>(), totalCount);

            if (request.ConRubros)
                await CargarRubrosAsync(db, filas);

            if (request.ConMarca)
                await CargarMarcasAsync(db, filas);

            if (request.ConTipos)
                await CargarTiposAsync(db, filas);

            if (request.ConStock)
                await CargarStockAsync(db, filas, request.Deposito);

            List<ProductoDTO> items = filas.Select(f => new ProductoDTO
            {
                CODART = f.Codigo?.Trim(),
                DESCRI = f.Descri,
                CODBAR = f.Codbar,
                CODABR = f.Codabr,
                NOMRUB = f.NomRub,
                NOMMAR = f.NomMar,
                NOMTIP = f.NomTip,
                STKFIS = f.StkFis,
                STKDIS = f.StkDis
            }).ToList();

            return Ok(pagina, pageSize, items, totalCount);
        }

        /// <summary>
        /// Maps each Subrub to the name of its rubro by joining Subrubros_Art.Rubro to
        /// Rubros_Art.Numero. Rows without a match keep a null NomRub.
        /// </summary>
        private static async Task CargarRubrosAsync(SabioDbContext db, List<FilaArt> filas)
        {
            var subrubs = filas.Select(f => f.Subrub).Distinct().ToList();
            var nombres = await db.Subrubros_Art.AsNoTracking()
                .Join(db.Rubros_Art.AsNoTracking(), sa => sa.Rubro, r => r.Numero, (sa, r) => new { sa.Numero, r.Nombre })
                .Where(x => subrubs.Contains(x.Numero))
                .Select(x => new { x.Numero, x.Nombre })
                .ToListAsync();

            // Grouping first keeps one name per number, so duplicate join rows cannot make
            // ToDictionary throw on a repeated key.
            var mapa = nombres.GroupBy(x => x.Numero).ToDictionary(g => g.Key, g => g.First().Nombre);
            foreach (FilaArt f in filas)
                if (mapa.TryGetValue(f.Subrub, out string? n)) f.NomRub = n;
        }

        private static async Task CargarMarcasAsync(SabioDbContext db, List<FilaArt> filas)
        {
            // Maps Modelo to the name of its marca by joining Modelo.Marca to Marca.Numero. The
            // first name wins on duplicates, and unmatched rows keep null.
            var modelos = filas.Select(f => f.Modelo).Distinct().ToList();
            var nombres = await db.Modelo.AsNoTracking()
                .Join(db.Marca.AsNoTracking(), mo => mo.Marca, ma => ma.Numero, (mo, ma) => new { mo.Numero, ma.Nombre })
                .Where(x => modelos.Contains(x.Numero))
                .Select(x => new { x.Numero, x.Nombre })
                .ToListAsync();

            var mapa = nombres.GroupBy(x => x.Numero).ToDictionary(g => g.Key, g => g.First().Nombre);
            foreach (FilaArt f in filas)
                if (mapa.TryGetValue(f.Modelo, out string? n)) f.NomMar = n;
        }

        private static async Task CargarTiposAsync(SabioDbContext db, List<FilaArt> filas)
        {
            // Maps Tippro to its Tipo_Producto name with the same first-wins, null-if-missing
            // rule.
            var tipos = filas.Select(f => f.Tippro).Distinct().ToList();
            var nombres = await db.Tipo_Producto.AsNoTracking()
                .Where(t => tipos.Contains(t.Numero))
                .Select(t => new { t.Numero, t.Nombre })
                .ToListAsync();

            var mapa = nombres.GroupBy(x => x.Numero).ToDictionary(g => g.Key, g => g.First().Nombre);
            foreach (FilaArt f in filas)
                if (mapa.TryGetValue(f.Tippro, out string? n)) f.NomTip = n;
        }

        /// <summary>
        /// Physical stock sums Cantid (null as 0) over V_Mov_Art, limited to one deposit only when
        /// deposito is above zero. The V_Stkegr saldo is summed over all rows for the code, with no
        /// deposit filter.
        /// </summary>
        private static async Task CargarStockAsync(SabioDbContext db, List<FilaArt> filas, short deposito)
        {
            var codigos = filas.Select(f => f.Codigo).Distinct().ToList();

            IQueryable<V_Mov_ArtModel> fq = db.V_Mov_Art.AsNoTracking().Where(m => codigos.Contains(m.Codart!));
            if (deposito > 0)
                fq = fq.Where(m => m.Deposi == deposito);

            var fisicaList = await fq.GroupBy(m => m.Codart).Select(g => new { Codart = g.Key!, Cantidad = g.Sum(m => m.Cantid ?? 0) }).ToListAsync();
            var stockList = await db.V_Stkegr.AsNoTracking()
                .Where(v => codigos.Contains(v.Codart!))
                .GroupBy(v => v.Codart!)
                .Select(g => new { Codart = g.Key, Cantidad = g.Sum(v => v.Saldo ?? 0) })
                .ToListAsync();

            // Codes coming back from the database are trimmed and grouped ignoring case, and the
            // sums are merged. This way "ab1 " and "AB1" count as one key matching the trimmed
            // Codigo.
            var fisicas = fisicaList.GroupBy(x => x.Codart.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(x => x.Cantidad), StringComparer.OrdinalIgnoreCase);
            var saldos = stockList.GroupBy(x => x.Codart.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(x => x.Cantidad), StringComparer.OrdinalIgnoreCase);

            foreach (FilaArt f in filas)
            {
                string key = f.Codigo.Trim();
                // A code with no movements or no saldo gets zero.
                decimal fis = fisicas.GetValueOrDefault(key);
                decimal saldo = saldos.GetValueOrDefault(key);
                f.StkFis = fis;
                // Only a positive saldo is subtracted. Physical 10 with saldo 3 gives 7 available,
                // while saldo -2 leaves 10.
                f.StkDis = fis - Math.Max(saldo, 0);
            }
        }

        private static IQueryable<ArticulosModel> FiltrarPerfil(IQueryable<ArticulosModel> query, bool esCompras)
        {
            // Purchases accept PerfilCompras or PerfilAmbos, and sales accept PerfilVentas or
            // PerfilAmbos. Any other Perfil value is excluded from both.
            return esCompras
                ? query.Where(a => a.Perfil == PerfilCompras || a.Perfil == PerfilAmbos)
                : query.Where(a => a.Perfil == PerfilVentas || a.Perfil == PerfilAmbos);
        }

        /// <summary>
        /// Treats '+' as a space, splits and upper-cases with the invariant culture. For example,
        /// "tor+ 8x" gives ["TOR", "8X"].
        /// </summary>
        private static List<string> ExtraerTerminos(string query)
        {
            return query.Replace('+', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => t.Trim().ToUpperInvariant())
                .Where(t => t.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Compares trimmed code, barcode and Codabr to the term ignoring case; null values never
        /// match.
        /// </summary>
        private static bool EsExacto(FilaArt a, string termino)
        {
            return string.Equals(a.Codigo?.Trim(), termino, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Codbar?.Trim(), termino, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a.Codabr?.Trim(), termino, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Doubles backslashes and removes % and _ entirely, so users cannot inject LIKE wildcards.
        /// </summary>
        private static string EscapeLike(string termino)
        {
            return termino.Replace("\\", @"\\").Replace("%", string.Empty).Replace("_", string.Empty);
        }

        /// <summary>
        /// Builds a successful response echoing the normalized page and size.
        /// </summary>
        private static BuscadorArticulosComprobanteResponseDTO Ok(int pagina, int pageSize, List<ProductoDTO> items, int totalCount)
        {
            return new BuscadorArticulosComprobanteResponseDTO
            {
                Success = true,
                Page = pagina,
                PageSize = pageSize,
                Items = items,
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Failure responses carry only the error, with no paging data or items.
        /// </summary>
        private static BuscadorArticulosComprobanteResponseDTO Fallo(QuataTia.DTOs.DTOModels.ErrorModelDTO error)
        {
            return new BuscadorArticulosComprobanteResponseDTO
            {
                Success = false,
                Error = error
            };
        }

        /// <summary>
        /// Holds the projected article columns needed for matching and lookups, plus the names and
        /// stock that CompletarAsync fills in.
        /// </summary>
        private sealed class FilaArt
        {
            public string Codigo { get; set; } = string.Empty;
            public string? Descri { get; set; }
            public string? Codbar { get; set; }
            public string? Codabr { get; set; }
            public short Subrub { get; set; }
            public int Modelo { get; set; }
            public short Tippro { get; set; }
            public string? NomRub { get; set; }
            public string? NomMar { get; set; }
            public string? NomTip { get; set; }
            public decimal StkFis { get; set; }
            public decimal StkDis { get; set; }
        }
    }
}
