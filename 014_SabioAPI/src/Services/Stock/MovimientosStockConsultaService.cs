/*
 * Returns one page of stock movement rows from V_Mov_Art for the company database picked by the
 * caller's "Alias" claim, each row with a running cumulative quantity. ConsultarAsync normalizes
 * paging, gets the filtered query from ConstruirQueryFiltrada, gives it a fixed order, then
 * counts, sums and reads one page. EnriquecerPaginaAsync then loads header, warehouse, location
 * and article names for that page's rows in batched queries and wraps them in
 * EnriquecimientoPagina for per-row lookup. Exceptions raised after the company is resolved are
 * logged and returned as a failed response instead of propagating.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Stock.ConsultaMovStock;
using SabioDbContext;

namespace SabioAPI.Services.Stock;

public class MovimientosStockConsultaService : IMovimientosStockConsultaService
{
    /// <summary>
    /// Each lookup splits its key list into chunks of this size, so every Contains becomes an IN
    /// list of bounded length; for example, 950 ids run as three queries of 400, 400 and 150.
    /// </summary>
    private const int MaxIdsPorLote = 400;
    private const int PageSizeMax = 200;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IHttpContextAccessor _contextAccessor;

    public MovimientosStockConsultaService(
        ISabioDbContextFactory sabioDbContextFactory,
        IHttpContextAccessor httpContextAccessor)
    {
        _sabioDbContextFactory = sabioDbContextFactory;
        _contextAccessor = httpContextAccessor;
    }

    public async Task<ConsultaMovStockResponseDTO> ConsultarAsync(ConsultaMovStockFiltrosDTO filtros)
    {
        // A null filter object means no filters, so the whole view is queried.
        filtros ??= new ConsultaMovStockFiltrosDTO();

        // Paging rules: a page below 1 becomes 1, and a size of zero or less defaults to 50 before
        // clamping to 1..200. For example, PageSize 500 gives 200 and PageSize -3 gives 50.
        var pagina = Math.Max(1, filtros.Pagina);
        var pageSizeSolicitado = filtros.PageSize <= 0 ? 50 : filtros.PageSize;
        var pageSize = Math.Clamp(pageSizeSolicitado, 1, PageSizeMax);

        // The lowercased alias selects which company database the factory opens; a missing
        // HttpContext, user or claim yields null.
        var alias = _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        // Without an alias the method returns an error before touching any database.
        if (string.IsNullOrEmpty(alias))
            return ErrorResponse("No se pudo identificar la empresa.");

        try
        {
            using var sabioDb = _sabioDbContextFactory.CreateDbContext(alias);

            var baseQuery = ConstruirQueryFiltrada(sabioDb, filtros);

            // Fecha, then Tipo_Mov, then Id gives a stable order shared by the separate count, sum
            // and page queries; without it, Skip/Take pages could overlap or skip rows and the
            // running total would not follow the displayed order.
            var ordenada = baseQuery
                .OrderBy(v => v.Fecha)
                .ThenBy(v => v.Tipo_Mov)
                .ThenBy(v => v.Id);

            // Count and quantity sum cover the whole filtered set, not just the page; null Cantid
            // counts as zero, and the sum query is skipped when there are no rows.
            var total = await ordenada.CountAsync();
            var totalCantidad = total == 0
                ? 0m
                : await ordenada.SumAsync(v => v.Cantid ?? 0m);

            // Page 3 with size 50 skips 100 rows; a page past the end yields no rows, so Items is
            // empty while the totals still describe the full set.
            var filasPagina = await ordenada
                .Skip((pagina - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            var items = new List<ConsultaMovStockItemDTO>();
            if (filasPagina.Count > 0)
            {
                // The running total starts from the sum of all rows on earlier pages, so TotalAcum
                // continues across pages. For example, on page 2 of size 50, if the first 50 rows
                // sum to 120 and the first row shown has Cantid 5, its TotalAcum is 125.
                var acumuladoInicial = pagina > 1
                    ? await ordenada
                        .Take((pagina - 1) * pageSize)
                        .SumAsync(v => v.Cantid ?? 0m)
                    : 0m;

                // Names and headers are loaded once per page rather than once per row.
                var enriquecimiento = await EnriquecerPaginaAsync(sabioDb, filasPagina);
                var totalAcumulado = acumuladoInicial;

                foreach (var fila in filasPagina)
                {
                    var cantidad = fila.Cantid ?? 0m;
                    totalAcumulado += cantidad;
                    // The header is chosen by movement type and id; an unknown type or a missing
                    // id yields the shared empty header.
                    var cab = enriquecimiento.ObtenerCabecera(fila.Tipo_Mov, fila.Id);

                    items.Add(new ConsultaMovStockItemDTO
                    {
                        Fecha = fila.Fecha,
                        Compro = cab.Compro,
                        Nrocom = cab.Nrocom,
                        Observ = cab.Observ,
                        NomDep = enriquecimiento.NomDep(fila.Deposi),
                        NomUbi = enriquecimiento.NomUbi(fila.Ubicar),
                        Codart = fila.Codart ?? string.Empty,
                        Descri = enriquecimiento.Descri(fila.Codart),
                        Cantid = cantidad,
                        TotalAcum = totalAcumulado,
                        TipoMov = fila.Tipo_Mov ?? string.Empty,
                        Id = fila.Id
                    });
                }
            }

            // Rounds up so that a partial last page counts; 101 rows at size 50 give 3 pages.
            var totalPaginas = pageSize > 0
                ? (int)Math.Ceiling(total / (double)pageSize)
                : 0;

            return new ConsultaMovStockResponseDTO
            {
                Success = true,
                Items = items,
                Totales = new ConsultaMovStockTotalesDTO
                {
                    CantidadTotal = totalCantidad
                },
                TotalCount = total,
                Pagina = pagina,
                PageSize = pageSize,
                TotalPaginas = totalPaginas
            };
        }
        catch (Exception ex)
        {
            // The exception is logged with the method name, while the caller only receives a
            // generic message.
            Comunes.MyLogger.logger.Error(ex, "MovimientosStockConsultaService.ConsultarAsync");
            return ErrorResponse("Error al consultar movimientos de stock.");
        }
    }

    /// <summary>
    /// Builds a no-tracking query and adds only the filters that carry a value; the result is still
    /// unexecuted, so the caller can order, count and page it on the server.
    /// </summary>
    private static IQueryable<V_Mov_ArtModel> ConstruirQueryFiltrada(
        SabioDbContext.SabioDbContext db,
        ConsultaMovStockFiltrosDTO filtros)
    {
        IQueryable<V_Mov_ArtModel> q = db.V_Mov_Art.AsNoTracking();

        if (filtros.FechaDesde.HasValue)
        {
            // Truncating to the date keeps every row from the start of that day.
            var desde = filtros.FechaDesde.Value.Date;
            q = q.Where(v => v.Fecha >= desde);
        }

        if (filtros.FechaHasta.HasValue)
        {
            // Makes the upper bound inclusive of the whole day: a FechaHasta of 10 March at 15:30
            // becomes 10 March 23:59:59.9999999.
            var hasta = filtros.FechaHasta.Value.Date.AddDays(1).AddTicks(-1);
            q = q.Where(v => v.Fecha <= hasta);
        }

        // A null or zero warehouse or location means no filter.
        if (filtros.Deposito is > 0)
            q = q.Where(v => v.Deposi == filtros.Deposito.Value);

        if (filtros.Ubicacion is > 0)
            q = q.Where(v => v.Ubicar == filtros.Ubicacion.Value);

        // An exact article code takes precedence; when it is given, SearchText and Descri are
        // ignored.
        if (!string.IsNullOrWhiteSpace(filtros.Codart))
        {
            var codigo = filtros.Codart.Trim();
            q = q.Where(v => v.Codart == codigo);
        }
        else
        {
            // SearchText is preferred over Descri, and both are trimmed.
            var textoBusqueda = !string.IsNullOrWhiteSpace(filtros.SearchText)
                ? filtros.SearchText.Trim()
                : !string.IsNullOrWhiteSpace(filtros.Descri)
                    ? filtros.Descri.Trim()
                    : null;

            if (!string.IsNullOrEmpty(textoBusqueda))
            {
                // Wrapping the text in % matches it anywhere in the code or description; % or _
                // typed in the text also act as LIKE wildcards.
                var patron = $"%{textoBusqueda}%";
                // The inner join on Codart = Codigo drops movements with no matching article
                // during a text search, and projecting back to v keeps the query's element type.
                q = q
                    .Join(
                        db.Articulos.AsNoTracking(),
                        v => v.Codart,
                        a => a.Codigo,
                        (v, a) => new { v, a })
                    .Where(x =>
                        EF.Functions.Like(x.a.Codigo, patron) ||
                        (x.a.Descri != null && EF.Functions.Like(x.a.Descri, patron)))
                    .Select(x => x.v);
            }
        }

        return q;
    }

    /// <summary>
    /// Groups the page's ids by movement type because each type points to a different table: CO to
    /// Movcontables.Asient, NC to Movnocontables.Numint and ST to Mov_Articulos.Nroint. The loads
    /// are awaited one after another because they share a single DbContext, which does not allow
    /// concurrent operations.
    /// </summary>
    private static async Task<EnriquecimientoPagina> EnriquecerPaginaAsync(
        SabioDbContext.SabioDbContext db,
        List<V_Mov_ArtModel> filas)
    {
        var idsCONC = filas.Where(f => f.Tipo_Mov == "CO").Select(f => f.Id).Distinct().ToList();
        var idsNC = filas.Where(f => f.Tipo_Mov == "NC").Select(f => f.Id).Distinct().ToList();
        var idsST = filas.Where(f => f.Tipo_Mov == "ST").Select(f => f.Id).Distinct().ToList();

        var cabCo = await CargarCabecerasContablesAsync(db, idsCONC);
        var cabNc = await CargarCabecerasNoContablesAsync(db, idsNC);
        var cabSt = await CargarCabecerasStockAsync(db, idsST);

        var depIds = filas.Select(f => f.Deposi).Distinct().ToList();
        var ubicIds = filas.Select(f => f.Ubicar).Distinct().ToList();
        // Null and empty codes are left out, so the list passed on holds real codes only.
        var codarts = filas
            .Select(f => f.Codart)
            .Where(c => !string.IsNullOrEmpty(c))
            .Distinct()
            .ToList()!;

        var nomDep = await CargarDepositosAsync(db, depIds);
        var nomUbi = await CargarUbicacionesAsync(db, ubicIds);
        var descri = await CargarDescripcionesArticulosAsync(db, codarts);

        return new EnriquecimientoPagina(cabCo, cabNc, cabSt, nomDep, nomUbi, descri);
    }

    /// <summary>
    /// Maps Asient to header fields; an empty id list runs no query and returns an empty
    /// dictionary. If several rows share an Asient, the last one read overwrites the earlier ones.
    /// </summary>
    private static async Task<Dictionary<int, CabeceraMovDto>> CargarCabecerasContablesAsync(
        SabioDbContext.SabioDbContext db, List<int> ids)
    {
        var resultado = new Dictionary<int, CabeceraMovDto>();
        foreach (var lote in ids.Chunk(MaxIdsPorLote))
        {
            var loteList = lote.ToList();
            var filas = await db.Movcontables.AsNoTracking()
                .Where(m => loteList.Contains(m.Asient))
                .Select(m => new
                {
                    m.Asient,
                    Cab = new CabeceraMovDto
                    {
                        Compro = m.Compro,
                        Nrocom = m.Nrocom ?? string.Empty,
                        Observ = m.Observ
                    }
                })
                .ToListAsync();

            foreach (var x in filas)
                resultado[x.Asient] = x.Cab;
        }
        return resultado;
    }

    /// <summary>
    /// Works like the contable loader but keys on Numint from Movnocontables.
    /// </summary>
    private static async Task<Dictionary<int, CabeceraMovDto>> CargarCabecerasNoContablesAsync(
        SabioDbContext.SabioDbContext db, List<int> ids)
    {
        var resultado = new Dictionary<int, CabeceraMovDto>();
        foreach (var lote in ids.Chunk(MaxIdsPorLote))
        {
            var loteList = lote.ToList();
            var filas = await db.Movnocontables.AsNoTracking()
                .Where(m => loteList.Contains(m.Numint))
                .Select(m => new
                {
                    m.Numint,
                    Cab = new CabeceraMovDto
                    {
                        Compro = m.Compro,
                        Nrocom = m.Nrocom ?? string.Empty,
                        Observ = m.Observ
                    }
                })
                .ToListAsync();

            foreach (var x in filas)
                resultado[x.Numint] = x.Cab;
        }
        return resultado;
    }

    /// <summary>
    /// Works like the contable loader but keys on Nroint from Mov_Articulos.
    /// </summary>
    private static async Task<Dictionary<int, CabeceraMovDto>> CargarCabecerasStockAsync(
        SabioDbContext.SabioDbContext db, List<int> ids)
    {
        var resultado = new Dictionary<int, CabeceraMovDto>();
        foreach (var lote in ids.Chunk(MaxIdsPorLote))
        {
            var loteList = lote.ToList();
            var filas = await db.Mov_Articulos.AsNoTracking()
                .Where(m => loteList.Contains(m.Nroint))
                .Select(m => new
                {
                    m.Nroint,
                    Cab = new CabeceraMovDto
                    {
                        Compro = m.Compro,
                        Nrocom = m.Nrocom ?? string.Empty,
                        Observ = m.Observ
                    }
                })
                .ToListAsync();

            foreach (var x in filas)
                resultado[x.Nroint] = x.Cab;
        }
        return resultado;
    }

    /// <summary>
    /// Keys on short to match the type of Deposi on the view rows; null names become empty strings.
    /// </summary>
    private static async Task<Dictionary<short, string>> CargarDepositosAsync(
        SabioDbContext.SabioDbContext db, List<short> ids)
    {
        var resultado = new Dictionary<short, string>();
        foreach (var lote in ids.Chunk(MaxIdsPorLote))
        {
            var loteList = lote.ToList();
            var filas = await db.Depositos.AsNoTracking()
                .Where(d => loteList.Contains(d.Numero))
                .Select(d => new { d.Numero, Nombre = d.Nombre ?? string.Empty })
                .ToListAsync();
            foreach (var x in filas)
                resultado[x.Numero] = x.Nombre;
        }
        return resultado;
    }

    /// <summary>
    /// Maps location numbers to names, with null names read as empty strings.
    /// </summary>
    private static async Task<Dictionary<int, string>> CargarUbicacionesAsync(
        SabioDbContext.SabioDbContext db, List<int> ids)
    {
        var resultado = new Dictionary<int, string>();
        foreach (var lote in ids.Chunk(MaxIdsPorLote))
        {
            var loteList = lote.ToList();
            var filas = await db.Ubicaciones_Art.AsNoTracking()
                .Where(u => loteList.Contains(u.Numero))
                .Select(u => new { u.Numero, Nombre = u.Nombre ?? string.Empty })
                .ToListAsync();
            foreach (var x in filas)
                resultado[x.Numero] = x.Nombre;
        }
        return resultado;
    }

    private static async Task<Dictionary<string, string>> CargarDescripcionesArticulosAsync(
        SabioDbContext.SabioDbContext db, List<string> codarts)
    {
        // A case-insensitive dictionary lets Descri find a code even when the view and Articulos
        // differ in letter case; the database-side match in Contains follows the database
        // collation.
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lote in codarts.Chunk(MaxIdsPorLote))
        {
            var loteList = lote.ToList();
            var filas = await db.Articulos.AsNoTracking()
                .Where(a => loteList.Contains(a.Codigo))
                .Select(a => new { a.Codigo, Descri = a.Descri ?? string.Empty })
                .ToListAsync();
            foreach (var x in filas)
                resultado[x.Codigo] = x.Descri;
        }
        return resultado;
    }

    /// <summary>
    /// Every failure carries StatusCode 500 in the body and leaves Items and totals unset.
    /// </summary>
    private static ConsultaMovStockResponseDTO ErrorResponse(string detail) =>
        new()
        {
            Success = false,
            Error = new ErrorModelDTO
            {
                ErrorTitle = "Error",
                StatusCode = 500,
                Detail = detail
            }
        };

    /// <summary>
    /// Holds the header fields shown for each row; Compro and Nrocom default to empty so rows
    /// without a header still serialize cleanly.
    /// </summary>
    private sealed class CabeceraMovDto
    {
        public string Compro { get; init; } = string.Empty;
        public string Nrocom { get; init; } = string.Empty;
        public string? Observ { get; init; }
    }

    /// <summary>
    /// Read-only holder of the page's lookup dictionaries; each accessor returns an empty value on
    /// a miss instead of throwing.
    /// </summary>
    private sealed class EnriquecimientoPagina
    {
        private readonly Dictionary<int, CabeceraMovDto> _contables;
        private readonly Dictionary<int, CabeceraMovDto> _noContables;
        private readonly Dictionary<int, CabeceraMovDto> _stock;
        private readonly Dictionary<short, string> _depositos;
        private readonly Dictionary<int, string> _ubicaciones;
        private readonly Dictionary<string, string> _articulos;
        /// <summary>
        /// One empty header is shared by all misses; its init-only properties keep it from being
        /// changed through any row.
        /// </summary>
        private static readonly CabeceraMovDto CabeceraVacia = new();

        public EnriquecimientoPagina(
            Dictionary<int, CabeceraMovDto> contables,
            Dictionary<int, CabeceraMovDto> noContables,
            Dictionary<int, CabeceraMovDto> stock,
            Dictionary<short, string> depositos,
            Dictionary<int, string> ubicaciones,
            Dictionary<string, string> articulos)
        {
            _contables = contables;
            _noContables = noContables;
            _stock = stock;
            _depositos = depositos;
            _ubicaciones = ubicaciones;
            _articulos = articulos;
        }

        /// <summary>
        /// Only CO, NC and ST have header tables; any other or null type gets the empty header.
        /// </summary>
        public CabeceraMovDto ObtenerCabecera(string? tipoMov, int id) =>
            tipoMov switch
            {
                "CO" => _contables.GetValueOrDefault(id, CabeceraVacia),
                "NC" => _noContables.GetValueOrDefault(id, CabeceraVacia),
                "ST" => _stock.GetValueOrDefault(id, CabeceraVacia),
                _ => CabeceraVacia
            };

        public string NomDep(short deposi) =>
            _depositos.GetValueOrDefault(deposi, string.Empty);

        public string NomUbi(int ubicar) =>
            _ubicaciones.GetValueOrDefault(ubicar, string.Empty);

        /// <summary>
        /// The null check comes first because Dictionary lookups throw on a null key.
        /// </summary>
        public string Descri(string? codart) =>
            codart != null && _articulos.TryGetValue(codart, out var d) ? d : string.Empty;
    }
}
