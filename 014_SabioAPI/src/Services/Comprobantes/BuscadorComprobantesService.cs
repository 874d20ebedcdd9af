/*
 * Searches vouchers for the tenant named by the authenticated user's "Alias" claim and returns one
 * page of results. BuscarAsync checks the request, opens a context for that tenant and picks one
 * of five query builders by profile. Each builder joins a movement table to Comprobantes on the
 * voucher code, drops annulled rows (Fecanu set) and projects into FilaBuscador. Text search,
 * ordering and paging are then applied to that shared shape before mapping to DTOs. Validation and
 * runtime failures come back as a response with Success false, built by Fallo, rather than as
 * exceptions.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Linq.Expressions;

namespace SabioAPI.Services.Comprobantes
{
    public class BuscadorComprobantesService : ServiceErrorBase, IBuscadorComprobantesService
    {
        /// <summary>
        /// Used when the caller sends zero or a negative page size; larger requests are capped at
        /// PageSizeMax.
        /// </summary>
        private const int PageSizeDefault = 50;
        private const int PageSizeMax = 200;

        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _http;

        public BuscadorComprobantesService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbFactory = sabioDbContextFactory;
            _http = httpContextAccessor;
        }

        public async Task<BuscadorComprobantesResponseDTO> BuscarAsync(BuscadorComprobantesRequestDTO request)
        {
            request ??= new BuscadorComprobantesRequestDTO();
            // Clamps paging input, e.g. Pagina 0 becomes 1, PageSize -5 becomes 50 and PageSize
            // 500 becomes 200.
            int pagina = request.Pagina < 1 ? 1 : request.Pagina;
            int pageSize = request.PageSize <= 0 ? PageSizeDefault : Math.Min(request.PageSize, PageSizeMax);

            // El alias del tenant lo determina el JWT del usuario autenticado: nunca aceptamos
            // un alias venido del cliente (filtraría entre distintos clientes del mismo API).
            string? empresaIndex = _http.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            // A missing claim stops the call before any database context is created.
            if (string.IsNullOrEmpty(empresaIndex))
            {
                return Fallo(CreateUnauthorizedError());
            }

            // Normalizing lets " remitos" match the "REMITOS" case below.
            string perfil = (request.Perfil ?? string.Empty).Trim().ToUpperInvariant();
            if (perfil.Length == 0)
            {
                return Fallo(CreateParameterError("Debe indicar el perfil del buscador (REMITOS, FACTURAS, LIQUIDACIONES, MOVCONTABLES o RECIBOS)."));
            }

            // Checked before opening a context, which is what allows the null-forgiving
            // CodigosCompro! in the switch.
            if (perfil == "LIQUIDACIONES" && string.IsNullOrWhiteSpace(request.CodigosCompro))
            {
                return Fallo(CreateParameterError("LIQUIDACIONES requiere CodigosCompro (códigos separados por ;)."));
            }

            try
            {
                // The context is disposed when the try block ends, so the query must be
                // materialized (ToListAsync) inside it.
                using var db = _dbFactory.CreateDbContext(empresaIndex);

                // An unknown profile yields null and is reported as a parameter error below.
                IQueryable<FilaBuscador>? query = perfil switch
                {
                    "REMITOS" => QueryRemitos(db, request.Ctacte),
                    "FACTURAS" => QueryFacturas(db, request.Ctacte),
                    "LIQUIDACIONES" => QueryLiquidaciones(db, request.CodigosCompro!),
                    "MOVCONTABLES" => QueryMovcontables(db),
                    "RECIBOS" => QueryRecibos(db),
                    _ => null
                };

                if (query == null)
                {
                    return Fallo(CreateParameterError($"Perfil de buscador no soportado: {request.Perfil}."));
                }

                // Only the RECIBOS projection fills Titula; for other profiles it stays null, so
                // the flag keeps it out of the filter.
                query = AplicarSearch(query, request.SearchText, incluirTitula: perfil == "RECIBOS");

                // Pk breaks ties between rows of equal date so pages follow a fixed order; page 3
                // with size 50 skips 100 rows and takes 50.
                var filas = await query
                    .OrderByDescending(x => x.Fecha)
                    .ThenByDescending(x => x.Pk)
                    .Skip((pagina - 1) * pageSize)
                    .Take(pageSize)
                    .ToListAsync();

                // LIQUIDACIONES returns Nrocom as stored; the other profiles pass it through
                // FormatearNrocom.
                bool formatear = perfil != "LIQUIDACIONES";
                bool esRemito = perfil == "REMITOS";
                bool esRecibo = perfil == "RECIBOS";

                // Pk is reported as Numint for remitos and as Asient otherwise; Total and Titula
                // are only filled for recibos.
                return new BuscadorComprobantesResponseDTO
                {
                    Success = true,
                    Pagina = pagina,
                    PageSize = pageSize,
                    Items = filas.Select(f => new BuscadorComprobanteItemDTO
                    {
                        Numint = esRemito ? f.Pk : null,
                        Asient = esRemito ? null : f.Pk,
                        Compro = f.Compro,
                        Nrocom = formatear ? FormatearNrocom(f.Nrocom) : (f.Nrocom ?? string.Empty),
                        Observ = f.Observ,
                        Total = esRecibo ? f.Total : null,
                        Titula = esRecibo ? f.Titula : null
                    }).ToList()
                };
            }
            catch (Exception ex)
            {
                // Logs the normalized profile, not the raw request value.
                MyLogger.logger.Error(ex, "BuscadorComprobantesService.BuscarAsync perfil={Perfil}", perfil);
                return Fallo(CreateGenericError("Error al buscar comprobantes.", ex));
            }
        }

        /// <summary>Stock: codigo afestk=true, sigstk=-, fecanu=null, ctacte=request.</summary>
        private static IQueryable<FilaBuscador> QueryRemitos(SabioDbContext.SabioDbContext db, int? ctacte)
        {
            // Keeps non-accounting movements whose voucher is type 1, affects stock with sign "-",
            // and is not annulled.
            var q = db.Movnocontables.AsNoTracking()
                .Join(
                    db.Comprobantes.AsNoTracking(),
                    m => m.Compro,
                    c => c.Codigo,
                    (m, c) => new { m, c })
                .Where(x =>
                    x.c.Tipo == 1
                    && x.c.Afestk == true
                    && x.c.Sigstk == "-"
                    && x.m.Fecanu == null);

            // The pattern is false for null, so a null or non-positive ctacte leaves every account
            // in the result.
            if (ctacte is > 0)
            {
                q = q.Where(x => x.m.Ctacte == ctacte.Value);
            }

            return q.Select(x => new FilaBuscador
            {
                Pk = x.m.Numint,
                Fecha = x.m.Fecha,
                Ctacte = x.m.Ctacte,
                Compro = x.m.Compro,
                Nrocom = x.m.Nrocom,
                Observ = x.m.Observ
            });
        }

        /// <summary>
        /// Accounting movements on type 1 vouchers with sign "+", optionally narrowed to one
        /// account the same way as QueryRemitos.
        /// </summary>
        private static IQueryable<FilaBuscador> QueryFacturas(SabioDbContext.SabioDbContext db, int? ctacte)
        {
            var q = db.Movcontables.AsNoTracking()
                .Join(
                    db.Comprobantes.AsNoTracking(),
                    m => m.Compro,
                    c => c.Codigo,
                    (m, c) => new { m, c })
                .Where(x =>
                    x.c.Tipo == 1
                    && x.c.Signo == "+"
                    && x.m.Fecanu == null);

            if (ctacte is > 0)
            {
                q = q.Where(x => x.m.Ctacte == ctacte.Value);
            }

            return q.Select(x => new FilaBuscador
            {
                Pk = x.m.Asient,
                Fecha = (DateTime?)x.m.Fecha,
                Ctacte = x.m.Ctacte,
                Compro = x.m.Compro,
                Nrocom = x.m.Nrocom,
                Observ = x.m.Observ
            });
        }

        /// <summary>
        /// Type 4 vouchers across all accounts, since this builder takes no ctacte; it alone fills
        /// Total and Titula.
        /// </summary>
        private static IQueryable<FilaBuscador> QueryRecibos(SabioDbContext.SabioDbContext db)
        {
            var q = db.Movcontables.AsNoTracking()
                .Join(
                    db.Comprobantes.AsNoTracking(),
                    m => m.Compro,
                    c => c.Codigo,
                    (m, c) => new { m, c })
                .Where(x => x.c.Tipo == 4 && x.m.Fecanu == null);

            return q.Select(x => new FilaBuscador
            {
                Pk = x.m.Asient,
                Fecha = (DateTime?)x.m.Fecha,
                Ctacte = x.m.Ctacte,
                Compro = x.m.Compro,
                Nrocom = x.m.Nrocom,
                Observ = x.m.Observ,
                Total = (decimal?)x.m.Total,
                Titula = x.m.Titula
            });
        }

        private static IQueryable<FilaBuscador> QueryLiquidaciones(SabioDbContext.SabioDbContext db, string codigosCompro)
        {
            // Example: "FA; FB;;" becomes ["FA", "FB"]. Input such as " ; " passes the earlier
            // blank check but leaves an empty list, which matches no rows.
            var codigos = codigosCompro
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(c => c.Length > 0)
                .ToList();

            var q = db.Movcontables.AsNoTracking()
                .Join(
                    db.Comprobantes.AsNoTracking(),
                    m => m.Compro,
                    c => c.Codigo,
                    (m, c) => new { m, c })
                .Where(x =>
                    x.c.Tipo == 2
                    && x.m.Fecanu == null
                    && codigos.Contains(x.m.Compro));

            return q.Select(x => new FilaBuscador
            {
                Pk = x.m.Asient,
                Fecha = (DateTime?)x.m.Fecha,
                Ctacte = x.m.Ctacte,
                Compro = x.m.Compro,
                Nrocom = x.m.Nrocom,
                Observ = x.m.Observ
            });
        }

        /// <summary>
        /// All non-annulled accounting movements of any voucher type; the inner join still drops
        /// movements whose Compro has no matching Comprobantes row.
        /// </summary>
        private static IQueryable<FilaBuscador> QueryMovcontables(SabioDbContext.SabioDbContext db)
        {
            var q = db.Movcontables.AsNoTracking()
                .Join(
                    db.Comprobantes.AsNoTracking(),
                    m => m.Compro,
                    c => c.Codigo,
                    (m, c) => new { m, c })
                .Where(x => x.m.Fecanu == null);

            return q.Select(x => new FilaBuscador
            {
                Pk = x.m.Asient,
                Fecha = (DateTime?)x.m.Fecha,
                Ctacte = x.m.Ctacte,
                Compro = x.m.Compro,
                Nrocom = x.m.Nrocom,
                Observ = x.m.Observ
            });
        }

        /// <summary>
        /// Empty or blank text returns the query unchanged; otherwise a row matches if any of the
        /// listed fields contains the text.
        /// </summary>
        private static IQueryable<FilaBuscador> AplicarSearch(IQueryable<FilaBuscador> query, string? searchText, bool incluirTitula)
        {
            string t = (searchText ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return query;
            }

            // Lets "0005-00001234" also match a stored "000500001234"; when the text is only
            // hyphens the variant is empty and the length guard stops it from matching every row.
            string sinGuiones = t.Replace("-", "", StringComparison.Ordinal);
            return query.Where(x =>
                (x.Compro != null && x.Compro.Contains(t))
                || (x.Nrocom != null && (x.Nrocom.Contains(t)
                    || (sinGuiones.Length > 0 && x.Nrocom.Contains(sinGuiones))))
                || (x.Observ != null && x.Observ.Contains(t))
                || (incluirTitula && x.Titula != null && x.Titula.Contains(t)));
        }

        /// <summary>
        /// Needs at least 13 characters and moves the character at index 12 to the front, e.g.
        /// "000500001234A" becomes "A-0005-00001234"; anything past index 12 is dropped, and
        /// shorter values are returned as they are.
        /// </summary>
        private static string FormatearNrocom(string? nrocom)
        {
            if (string.IsNullOrEmpty(nrocom) || nrocom.Length < 13)
            {
                return nrocom ?? string.Empty;
            }

            return $"{nrocom[12]}-{nrocom.Substring(0, 4)}-{nrocom.Substring(4, 8)}";
        }

        /// <summary>
        /// Builds the failure response with only Success and Error set, leaving paging and items at
        /// their defaults.
        /// </summary>
        private static BuscadorComprobantesResponseDTO Fallo(ErrorModelDTO error) => new()
        {
            Success = false,
            Error = error
        };

        /// <summary>
        /// Common row shape that every builder projects into, so AplicarSearch and the ordering in
        /// BuscarAsync work the same whatever the profile.
        /// </summary>
        private sealed class FilaBuscador
        {
            /// <summary>
            /// Holds Numint for remitos and Asient for every other profile.
            /// </summary>
            public int Pk { get; set; }
            public DateTime? Fecha { get; set; }
            public int Ctacte { get; set; }
            public string Compro { get; set; } = string.Empty;
            public string? Nrocom { get; set; }
            public string? Observ { get; set; }
            public decimal? Total { get; set; }
            public string? Titula { get; set; }
        }
    }
}
