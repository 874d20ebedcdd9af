/*
 * Lists lot serials with their current lot stock, and sums signed stock movements per serial
 * number. Each request opens its own database context through the factory, chosen by the
 * lowercased "Alias" claim of the current user. ListarLotesAsync pages the lot serials first and
 * then sums movements only for the serials on that page. The sums come from QueryBrazos, which
 * joins each movement table to its voucher and serial and signs every quantity. The public and
 * private SumarPorNroserAsync overloads share that query; the public one opens a context, and the
 * private one reuses the caller's.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Stock.Lotes;
using SabioDbContext;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace SabioAPI.Services.Stock
{
    public partial class MovimientosSerialLoteService : ServiceErrorBase, IMovimientosSerialLoteService
    {
        /// <summary>
        /// Used when the requested page size is zero or negative.
        /// </summary>
        private const int PageSizeDefault = 50;
        /// <summary>
        /// Caps larger requests, so a page size of 1000 becomes 200.
        /// </summary>
        private const int PageSizeMax = 200;

        /// <summary>
        /// Builds a new context per call from the session alias; callers dispose it with using.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _http;

        public MovimientosSerialLoteService(ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbFactory = sabioDbContextFactory;
            _http = httpContextAccessor;
        }

        public async Task<StockLotesResponseDTO> ListarLotesAsync(StockLotesFiltrosDTO filtros)
        {
            filtros ??= new StockLotesFiltrosDTO();
            // Pages are 1-based, so page 3 with size 50 skips 100 rows below.
            int pagina = filtros.Pagina < 1 ? 1 : filtros.Pagina;
            int pageSize = filtros.PageSize <= 0 ? PageSizeDefault : Math.Min(filtros.PageSize, PageSizeMax);

            // The lowercased alias selects the database, so a missing claim ends the call before
            // any context is created.
            string? sessionAlias = _http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(sessionAlias))
                return FalloLotes(CreateUnauthorizedError());

            try
            {
                using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(sessionAlias);

                // Only serials flagged as lots are listed; a null flag is excluded as well.
                IQueryable<SerialesModel> q = db.Seriales.AsNoTracking().Where(s => s.Eslote == true);
                string search = (filtros.SearchText ?? string.Empty).Trim();
                if (search.Length > 0)
                    q = q.Where(s => s.Lote != null && s.Lote.Contains(search));
                string codart = (filtros.Codart ?? string.Empty).Trim();
                // Exact match on the article code, unlike the lot search.
                if (codart.Length > 0)
                    q = q.Where(s => s.Codart == codart);

                // Numint breaks ties between equal lot codes, keeping paging stable across
                // requests.
                var head = await q.OrderBy(s => s.Lote).ThenBy(s => s.Numint)
                    .Skip((pagina - 1) * pageSize)
                    .Take(pageSize)
                    .Select(s => new { s.Numint, s.Lote, s.Fecven, s.Codart })
                    .ToListAsync();

                var ids = head.Select(s => s.Numint).ToList();
                // Stock adjustments are left out, so only accounting and non-accounting movements
                // count toward the lot stock.
                var sums = await SumarPorNroserAsync(db, ids, false);
                // Nroser keys are unique because the sums are grouped by Nroser.
                var porNroser = sums.ToDictionary(s => s.Nroser, s => s.CanLote);

                return new StockLotesResponseDTO
                {
                    Success = true,
                    Pagina = pagina,
                    PageSize = pageSize,
                    Items = head.Select(s => new StockLoteItemDTO
                    {
                        Nroser = s.Numint,
                        Lote = s.Lote,
                        Fecven = s.Fecven,
                        Stklote = porNroser.GetValueOrDefault(s.Numint),
                        Codart = s.Codart ?? string.Empty
                    }).ToList()
                };
            }
            catch (Exception ex)
            {
                // Any failure, including while summing, is logged and returned as a 500 error
                // response rather than thrown.
                MyLogger.logger.Error(ex, "MovimientosSerialLoteService.ListarLotesAsync");
                return FalloLotes(CreateGenericError("Error al listar lotes.", ex, 500));
            }
        }

        public async Task<IReadOnlyList<MovSerialLoteSumaDTO>> SumarPorNroserAsync(
            IReadOnlyCollection<int> nroseres,
            bool incluirAjustesStock)
        {
            // A null or empty list returns an empty result without opening a context.
            if (nroseres == null || nroseres.Count == 0)
                return Array.Empty<MovSerialLoteSumaDTO>();

            string? sessionAlias = _http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            // Unlike ListarLotesAsync, a missing alias gives an empty list rather than an
            // unauthorized error.
            if (string.IsNullOrEmpty(sessionAlias))
                return Array.Empty<MovSerialLoteSumaDTO>();

            using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(sessionAlias);
            // The context stays open until the awaited query finishes, because the await comes
            // before disposal.
            return await SumarPorNroserAsync(db, nroseres, incluirAjustesStock);
        }

        private static async Task<IReadOnlyList<MovSerialLoteSumaDTO>> SumarPorNroserAsync(
            SabioDbContext.SabioDbContext db,
            IReadOnlyCollection<int> nroseres,
            bool incluirAjustesStock)
        {
            if (nroseres.Count == 0)
                return Array.Empty<MovSerialLoteSumaDTO>();

            // Contains on the collection becomes a SQL IN filter; serials with no matching
            // movements are absent from the result.
            var ids = nroseres as ICollection<int> ?? nroseres.ToList();
            var rows = await QueryBrazos(db, incluirAjustesStock)
                .Where(x => ids.Contains(x.Nroser))
                .GroupBy(x => x.Nroser)
                .Select(g => new MovSerialLoteSumaDTO
                {
                    Nroser = g.Key,
                    CanLote = g.Sum(x => x.CanLote),
                    CanSer = g.Sum(x => x.CanSer)
                })
                .ToListAsync();

            return rows;
        }

        /// <summary>
        /// Los brazos de movimientos de seriales y lotes: contables (MOVSERIALESCONTABLES) y no
        /// contables (MOVSERIALESNOCON); con incluirAjustesStock también los movimientos de stock
        /// (MOVSERIALESART, cantidad de su línea de DET_MOV_ARTICULOS). Cada fila lleva su cantidad
        /// con el signo de stock de su comprobante (solo los que afectan stock) en CanLote si el
        /// serial es lote, si no en CanSer.
        /// </summary>
        private static IQueryable<MovSerialLoteFila> QueryBrazos(SabioDbContext.SabioDbContext db, bool incluirAjustesStock)
        {
            // Vouchers that do not affect stock are filtered out; a "-" stock sign negates the
            // quantity, any other sign keeps it positive, and a null quantity counts as 0.
            var contables =
                from m in db.Movserialescontables
                join c in db.Movcontables on m.Asient equals c.Asient
                join k in db.Comprobantes on c.Compro equals k.Codigo
                join s in db.Seriales on m.Nroser equals s.Numint
                where k.Afestk
                select new { m.Nroser, Cantid = k.Sigstk == "-" ? -(m.Cantid ?? 0m) : (m.Cantid ?? 0m), s.Eslote };
            // Non-accounting movements reach their voucher through the detail row that holds the
            // voucher header number.
            var noContables =
                from m in db.Movserialesnocon
                join d in db.Detmovnoconart on m.Nocont equals d.Numint
                join c in db.Movnocontables on d.Numero equals c.Numint
                join k in db.Comprobantes on c.Compro equals k.Codigo
                join s in db.Seriales on m.Nroser equals s.Numint
                where k.Afestk
                select new { m.Nroser, Cantid = k.Sigstk == "-" ? -(m.Cantid ?? 0m) : (m.Cantid ?? 0m), s.Eslote };
            // Concat keeps duplicate rows, so identical movements from different branches all add
            // to the sum.
            var brazos = contables.Concat(noContables);
            // This branch takes the quantity from the article detail line, not from the serial
            // movement row.
            if (incluirAjustesStock)
                brazos = brazos.Concat(
                    from m in db.Movserialesart
                    join d in db.Det_Mov_Articulos on m.Movart equals d.Numero
                    join c in db.Mov_Articulos on d.Nroint equals c.Nroint
                    join k in db.Comprobantes on c.Compro equals k.Codigo
                    join s in db.Seriales on m.Nroser equals s.Numint
                    where k.Afestk
                    select new { m.Nroser, Cantid = k.Sigstk == "-" ? -(d.Cantid ?? 0m) : (d.Cantid ?? 0m), s.Eslote });

            // For example, quantity 5 on a "-" voucher for a lot gives CanLote -5 and CanSer 0; a
            // serial whose lot flag is false or null puts the value in CanSer instead.
            return brazos.Select(x => new MovSerialLoteFila
            {
                Nroser = x.Nroser,
                CanLote = x.Eslote == true ? x.Cantid : 0m,
                CanSer = x.Eslote == true ? 0m : x.Cantid
            });
        }

        /// <summary>
        /// A named row type gives the grouping and summing in SumarPorNroserAsync a fixed shape to
        /// project into.
        /// </summary>
        private sealed class MovSerialLoteFila
        {
            public int Nroser { get; set; }
            public decimal CanLote { get; set; }
            public decimal CanSer { get; set; }
        }

        /// <summary>
        /// Builds the failed response that ListarLotesAsync returns for unauthorized and error
        /// cases.
        /// </summary>
        private static StockLotesResponseDTO FalloLotes(ErrorModelDTO error) =>
            new() { Success = false, Error = error };
    }
}
