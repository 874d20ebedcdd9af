/*
 * Computes sales statistics from the historical movements view `V_ESTADISMOV_1`, reading it
 * through a database context created for the company named in the caller's "Alias" claim. Both
 * public methods apply the shared filters, then load the matching rows. One returns the voucher
 * lines behind a single row; the other returns a ranking of articles. The ranking groups rows in
 * memory by dimension, sums the chosen metric, orders by total and keeps the first rows. The
 * mensualized builder instead groups by dimension, year and month into `P_yyyy_MM` columns, with
 * totals per row and per month.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Estadisticas.Mov;
using System.Data;
using System.Globalization;

namespace SabioAPI.Services
{
    /// <summary>
    /// Estadísticas sobre movimientos históricos de ventas (<c>V_ESTADISMOV_1</c>): consulta agregada
    /// por dimensión (totalizada o mensualizada), detalle de líneas por grupo, opciones de filtro
    /// y ranking de artículos vendidos.
    /// </summary>
    public partial class EstadisticasMovService : ServiceErrorBase, IEstadisticasMovService
    {
        /// <summary>
        /// Opens a separate database context per company alias on each call; every method disposes
        /// the one it creates.
        /// </summary>
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _contextAccessor;

        private const int TopeTurnos = 500;

        public EstadisticasMovService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _sabioDbContextFactory = sabioDbContextFactory;
            _contextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Detalle de los comprobantes detrás de una fila: los mismos filtros que ConsultarAsync,
        /// el grupo elegido (Dimension + Id) y, en la vista mensual, el año y mes de la columna.
        /// </summary>
        public async Task<EstadisticasMovDetalleResponseDTO> ConsultarDetalleAsync(EstadisticasMovDetalleRequestDTO request)
        {
            // The "Alias" claim is lower-cased before it selects the company database. A missing
            // HTTP context, user or claim yields an empty value, which returns an unauthorized
            // response without touching the database.
            var empresa = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(empresa))
                return new EstadisticasMovDetalleResponseDTO { Success = false, Error = CreateUnauthorizedError("No se pudo identificar la empresa.") };
            try
            {
                using var ctx = _sabioDbContextFactory.CreateDbContext(empresa);
                // Null filters are replaced by an empty filter object, so the shared filter step
                // always receives an instance.
                var query = AplicarFiltros(ctx, ctx.V_Estadismov_1.AsNoTracking(), request.Filtros ?? new EstadisticasMovFiltrosDTO());
                query = AplicarFiltroDimensionId(query, request.Dimension, request.Id ?? string.Empty);
                // Zero or negative year or month means no restriction on that part of the date;
                // the mensualized grid passes both to narrow the detail to one column.
                if (request.Anio > 0) query = query.Where(v => v.Fecha.Year == request.Anio);
                if (request.Mes > 0) query = query.Where(v => v.Fecha.Month == request.Mes);
                // Rows are sorted by date and then by entry number, so lines sharing a date come
                // out in a stable order.
                var filas = await query.OrderBy(v => v.Fecha).ThenBy(v => v.Asient).ToListAsync();
                return new EstadisticasMovDetalleResponseDTO
                {
                    Success = true,
                    Titulo = request.Nombre,
                    Items = filas.Select(v => new EstadisticasMovDetalleItemDTO
                    {
                        Asient = v.Asient,
                        Fecha = v.Fecha,
                        Tipcom = v.Tipcom,
                        CodCom = v.Codcom?.Trim() ?? string.Empty,
                        NroCom = v.Nrocom,
                        Nombre = ObtenerNombreDetalle(v, request.Dimension),
                        Tabla = v.Tabla,
                        Total = Math.Round(ObtenerImporte(new MovProjection { Total = v.Total, Monto = v.Monto }), 2)
                    }).ToList()
                };
            }
            catch (Exception ex)
            {
                // Any failure is logged and returned as a parameter error; the exception is never
                // rethrown to the caller.
                MyLogger.logger.Error(ex, "EstadisticasMovService.ConsultarDetalleAsync");
                return new EstadisticasMovDetalleResponseDTO { Success = false, Error = CreateParameterError("Error al consultar el detalle de movimientos.") };
            }
        }

        /// <summary>
        /// Ranking de los primeros <paramref name="top"/> artículos por total; los comprobantes de
        /// signo "-" (notas de crédito) no suman y, con <paramref name="restarNotasCredito"/>, se
        /// restan del artículo (los que quedan en cero o menos salen del ranking).
        /// </summary>
        public async Task<EstadisticasMovConsultaResponseDTO> ObtenerTopArticulosVendidosAsync(
            int? vendedorId,
            int top = 20,
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            int? rubroId = null,
            int? marcaId = null,
            int? clienteId = null,
            bool restarNotasCredito = false,
            string? compExcluidos = null)
        {
            var empresa = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            if (string.IsNullOrEmpty(empresa))
                return ErrorConsulta("No se pudo identificar la empresa.", unauthorized: true);
            // The ranking's optional arguments are mapped onto the same filter DTO that the grid
            // uses. Seller and category ids are narrowed to `short`, so values outside that range
            // do not keep their value.
            var filtros = new EstadisticasMovFiltrosDTO
            {
                FilVenAte = (short?)vendedorId,
                FilFechaDesde = fechaDesde,
                FilFechaHasta = fechaHasta,
                FilRubro = (short?)rubroId,
                FilMarca = marcaId,
                FilCtaCte = clienteId
            };
            // The excluded voucher codes arrive as one string separated by commas, semicolons or
            // pipes, with entries trimmed. For example, "FA , NC;;RE" becomes ["FA","NC","RE"],
            // and null or empty excludes nothing.
            var excluidos = (compExcluidos ?? string.Empty).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            try
            {
                using var ctx = _sabioDbContextFactory.CreateDbContext(empresa);
                var query = AplicarFiltroNombreNoNulo(AplicarFiltros(ctx, ctx.V_Estadismov_1.AsNoTracking(), filtros), EstadisticasMovDimension.Articulos);
                // Only the fields needed for grouping by article and for the metric are projected,
                // plus the sign kept outside the projection. The exclusion is applied in memory
                // after loading, comparing the trimmed voucher code with exact string equality.
                var movs = (await query
                    .Select(v => new { v.Signo, Mov = new MovProjection { Codart = v.Codart, Desart = v.Desart, Codcom = v.Codcom, Numsuc = v.Numsuc, Asient = v.Asient, Cantid = v.Cantid, Total = v.Total, Monto = v.Monto, Fecha = v.Fecha } })
                    .ToListAsync())
                    .Where(x => !excluidos.Contains(x.Mov.Codcom?.Trim()))
                    .ToList();
                // Sales are the rows whose trimmed sign is not "-", and this includes rows with a
                // null sign. They are grouped by article with the Total metric and without
                // profitability.
                var ventas = AgruparTotalizado(movs.Where(x => x.Signo?.Trim() != "-").Select(x => x.Mov).ToList(), EstadisticasMovDimension.Articulos, EstadisticasMovValorMetrica.Total, false);
                if (restarNotasCredito)
                {
                    // Credit-note rows are grouped the same way and keyed by article code. The
                    // absolute value is used, so a note stored as -150 or as 150 reduces an
                    // article the same way.
                    var notas = AgruparTotalizado(movs.Where(x => x.Signo?.Trim() == "-").Select(x => x.Mov).ToList(), EstadisticasMovDimension.Articulos, EstadisticasMovValorMetrica.Total, false)
                        .ToDictionary(f => f.Numero, f => Math.Abs(f.Total));
                    foreach (var fila in ventas)
                        fila.Total -= notas.TryGetValue(fila.Numero, out var nc) ? nc : 0m;
                    // Articles left at zero or below after subtracting notes are dropped from the
                    // ranking.
                    ventas = ventas.Where(f => f.Total > 0).ToList();
                }
                // The `top` argument is raised to at least 1, so zero or a negative number still
                // returns the best article.
                var filas = OrdenarYLimitar(ventas, EstadisticasMovModoFilas.Primeros, Math.Max(1, top));
                // An empty result, whether from no data or from every article being filtered out,
                // is reported as a failed query rather than as an empty success.
                if (filas.Count == 0)
                    return ErrorConsulta("No hay datos para el periodo consultado.");
                return new EstadisticasMovConsultaResponseDTO
                {
                    Success = true,
                    FilasTotalizado = filas,
                    Totales = new EstadisticasMovTotalesDTO
                    {
                        CantidadComprobantes = filas.Sum(f => f.CanCom),
                        CantidadArticulos = filas.Sum(f => f.CanArt),
                        MontoTotal = filas.Sum(f => f.Total)
                    },
                    Subtitulo = ArmarSubtitulo(filtros)
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "EstadisticasMovService.ObtenerTopArticulosVendidosAsync");
                return ErrorConsulta("Error al consultar los artículos más vendidos.");
            }
        }

        /// <summary>
        /// Clave de agrupación en memoria por dimensión; en modo mensual incluye además el año y
        /// el mes de la fila.
        /// </summary>
        private static GrupoKey ObtenerGrupoKey(MovProjection r, EstadisticasMovDimension dim, bool mensual)
        {
            string numero;
            string nombre;
            switch (dim)
            {
                case EstadisticasMovDimension.Clientes:
                    (numero, nombre) = (r.Numcta?.ToString() ?? "0", r.Nomcta ?? "");
                    break;
                case EstadisticasMovDimension.Categoria:
                    (numero, nombre) = (r.Numcat?.ToString() ?? "0", r.Nomcat ?? "");
                    break;
                case EstadisticasMovDimension.Localidad:
                    (numero, nombre) = (r.Numloc?.ToString() ?? "0", r.Nomloc ?? "");
                    break;
                case EstadisticasMovDimension.Proveedor:
                    (numero, nombre) = (r.Numpro.ToString(), r.Nompro ?? "");
                    break;
                case EstadisticasMovDimension.Zona:
                    (numero, nombre) = (r.Numzon?.ToString() ?? "0", r.Nomzon ?? "");
                    break;
                case EstadisticasMovDimension.Actividad:
                    (numero, nombre) = (r.Numact?.ToString() ?? "0", r.Nomact ?? "");
                    break;
                case EstadisticasMovDimension.FormaPago:
                    (numero, nombre) = (r.Numfor?.ToString() ?? "0", r.Nomfor ?? "");
                    break;
                case EstadisticasMovDimension.Moneda:
                    (numero, nombre) = (r.Nummon.ToString(), r.Nommon ?? "");
                    break;
                case EstadisticasMovDimension.Vendedor:
                    (numero, nombre) = (r.Numven?.ToString() ?? "0", r.Nomven ?? "");
                    break;
                case EstadisticasMovDimension.Montador:
                    (numero, nombre) = (r.Numvpe?.ToString() ?? "0", r.Nomvpe ?? "");
                    break;
                case EstadisticasMovDimension.Articulos:
                    (numero, nombre) = (r.Codart, r.Desart ?? "");
                    break;
                case EstadisticasMovDimension.Rubro:
                    (numero, nombre) = (r.Numrub?.ToString() ?? "0", r.Nomrub ?? "");
                    break;
                case EstadisticasMovDimension.Subrubro:
                    (numero, nombre) = (r.Numsub?.ToString() ?? "0", r.Nomsub ?? "");
                    break;
                case EstadisticasMovDimension.TipoItem:
                    (numero, nombre) = (r.Numtim?.ToString() ?? "0", r.Nomtim ?? "");
                    break;
                case EstadisticasMovDimension.Responsabilidad:
                    (numero, nombre) = (r.Numres?.ToString() ?? "0", r.Nomres ?? "");
                    break;
                case EstadisticasMovDimension.Comprobante:
                    (numero, nombre) = (r.Codcom, r.Descom ?? "");
                    break;
                case EstadisticasMovDimension.Sucursal:
                    (numero, nombre) = (r.Numsuc.ToString(), r.Nomsuc ?? "");
                    break;
                case EstadisticasMovDimension.Deposito:
                    (numero, nombre) = (r.Numdep?.ToString() ?? "0", r.Nomdep ?? "");
                    break;
                case EstadisticasMovDimension.Marcas:
                    (numero, nombre) = (r.Nummar?.ToString() ?? "0", r.Nommar ?? "");
                    break;
                case EstadisticasMovDimension.Modelo:
                    (numero, nombre) = (r.Nummod?.ToString() ?? "0", r.Nommod ?? "");
                    break;
                default:
                    (numero, nombre) = ("0", "");
                    break;
            }

            if (!mensual)
                return new GrupoKey { Numero = numero, Nombre = nombre };

            // Year and month come from the movement date, so the mensualized path can rely on both
            // being set.
            return new GrupoKey { Numero = numero, Nombre = nombre, Anio = r.Fecha.Year, Mes = r.Fecha.Month };
        }

        /// <summary>
        /// Agrupación en memoria para la vista TOTALIZADA: cantidad de comprobantes, cantidad de
        /// artículos, total de la métrica y, si corresponde, costo y rentabilidad por grupo.
        /// </summary>
        private static List<EstadisticasMovFilaDTO> AgruparTotalizado(List<MovProjection> rows, EstadisticasMovDimension dim, EstadisticasMovValorMetrica metrica, bool calcularRenta)
        {
            return rows
                .GroupBy(r => ObtenerGrupoKey(r, dim, false))
                .Select(g =>
                {
                    // Vouchers are counted as distinct entry numbers, so several lines of one
                    // entry count once per group.
                    int canCom = g.Select(x => x.Asient).Distinct().Count();
                    decimal canArt = g.Sum(x => (decimal)(x.Cantid ?? 0));
                    decimal valor = g.Sum(x => ValorMetricaFila(x, metrica));
                    // Cost is only summed for the net-with-VAT metric; for other metrics the cost
                    // column is null and no profitability is produced.
                    decimal totCosParaRentabilidad = metrica == EstadisticasMovValorMetrica.VentaNetaConIva ? g.Sum(x => (decimal)(x.Totcos ?? 0)) : 0m;
                    // Profitability is the margin over cost as a percentage, e.g. value 1200 on
                    // cost 1000 gives (1.2 - 1) * 100 = 20.00. It is null when not requested or
                    // when cost is zero, which also avoids dividing by zero.
                    decimal? rentab = calcularRenta && totCosParaRentabilidad != 0
                        ? Math.Round((valor / totCosParaRentabilidad - 1m) * 100m, 2)
                        : (decimal?)null;
                    return new EstadisticasMovFilaDTO
                    {
                        Numero = g.Key.Numero,
                        Nombre = g.Key.Nombre,
                        CanCom = canCom,
                        CanArt = Math.Round(canArt, 2),
                        Total = Math.Round(valor, 2),
                        TotCos = metrica == EstadisticasMovValorMetrica.VentaNetaConIva ? Math.Round(totCosParaRentabilidad, 2) : (decimal?)null,
                        Rentab = rentab
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Arma la respuesta MENSUALIZADA agrupando en memoria por grupo/año/mes: valores por mes,
        /// total por grupo, totales por mes y orden por el total del grupo.
        /// </summary>
        private static EstadisticasMovConsultaResponseDTO ConstruirRespuestaMensualizado(
            EstadisticasMovConsultaRequestDTO request,
            List<MovProjection> rows,
            string? subtitulo)
        {
            // Each group here is one dimension value in one month, so a client with sales in three
            // months yields three entries that are later folded into one row.
            var filas = rows
                .GroupBy(r => ObtenerGrupoKey(r, request.Dimension, true))
                .Select(g => new
                {
                    Numero = g.Key.Numero,
                    Nombre = g.Key.Nombre,
                    MesKey = FormatearMesKey(g.Key.Anio!.Value, g.Key.Mes!.Value),
                    Valor = g.Sum(x => ValorMetricaFila(x, request.ValorMetrica))
                })
                .ToList();

            // Columns come from all rows before the row limit, so a month present only in dropped
            // rows still appears, with a zero total.
            var columnasMes = filas.Select(g => g.MesKey).Distinct().OrderBy(k => k).ToList();

            // Rows are keyed by number and name together, so the same number with two different
            // names stays as two rows.
            var dicFilas = new Dictionary<(string Numero, string Nombre), EstadisticasMovMensualFilaDTO>();
            foreach (var fila in filas)
            {
                var key = (fila.Numero, fila.Nombre);
                if (!dicFilas.TryGetValue(key, out var dto))
                {
                    dto = new EstadisticasMovMensualFilaDTO { Numero = fila.Numero, Nombre = fila.Nombre };
                    dicFilas[key] = dto;
                }
                dto.ValoresPorMes[fila.MesKey] = Math.Round(fila.Valor, 2);
                // The row total is recomputed from the already rounded monthly values after each
                // month is added, so it always equals the sum of its displayed cells.
                dto.Total = Math.Round(dto.ValoresPorMes.Values.Sum(), 2);
            }

            var filasMensualizadas = dicFilas.Values.ToList();
            filasMensualizadas = OrdenarYLimitarMensual(filasMensualizadas, request.ModoFilas, request.CantidadFilas);

            // Monthly totals and the grand total sum only the rows kept after ordering and
            // limiting, not every group.
            var totalesPorMes = columnasMes.ToDictionary(k => k, k => filasMensualizadas.Sum(f => f.ValoresPorMes.TryGetValue(k, out var v) ? v : 0m));
            return new EstadisticasMovConsultaResponseDTO
            {
                Success = true,
                FilasMensualizado = filasMensualizadas,
                ColumnasMes = columnasMes,
                TotalesPorMes = totalesPorMes,
                Totales = new EstadisticasMovTotalesDTO { MontoTotal = filasMensualizadas.Sum(f => f.Total) },
                Subtitulo = subtitulo
            };
        }

        private static string FormatearMesKey(int anio, int mes)
        {
            // The month is zero-padded so keys sort chronologically as text: "P_2023_07" precedes
            // "P_2023_10", whereas "P_2023_7" would sort after it.
            return $"P_{anio}_{mes:D2}";
        }

        private static List<EstadisticasMovFilaDTO> OrdenarYLimitar(
            List<EstadisticasMovFilaDTO> filas,
            EstadisticasMovModoFilas modo,
            int cantidad)
        {
            // "Ultimos" orders ascending to take the lowest totals; every other mode orders
            // descending.
            IEnumerable<EstadisticasMovFilaDTO> q = modo == EstadisticasMovModoFilas.Ultimos
                ? filas.OrderBy(f => f.Total)
                : filas.OrderByDescending(f => f.Total);

            // Only the first and last modes are cut to `cantidad`; any other mode returns all rows
            // in order. A negative count makes `Take` return nothing.
            if (modo == EstadisticasMovModoFilas.Primeros || modo == EstadisticasMovModoFilas.Ultimos)
            {
                q = q.Take(cantidad);
            }

            return q.ToList();
        }

        private static List<EstadisticasMovMensualFilaDTO> OrdenarYLimitarMensual(
            List<EstadisticasMovMensualFilaDTO> filas,
            EstadisticasMovModoFilas modo,
            int cantidad)
        {
            // Same ordering and limiting rules as the totalized version, applied to mensualized
            // rows by their group total.
            IEnumerable<EstadisticasMovMensualFilaDTO> q = modo == EstadisticasMovModoFilas.Ultimos
                ? filas.OrderBy(f => f.Total)
                : filas.OrderByDescending(f => f.Total);

            if (modo == EstadisticasMovModoFilas.Primeros || modo == EstadisticasMovModoFilas.Ultimos)
            {
                q = q.Take(cantidad);
            }

            return q.ToList();
        }

        private static decimal ValorMetricaFila(MovProjection r, EstadisticasMovValorMetrica metrica)
        {
            // Null quantity and net become 0. The total falls back to `Monto` when `Total` is null
            // or zero, e.g. Total 0 and Monto 350 gives 350.
            return ValorMetrica((decimal)(r.Cantid ?? 0), (decimal)(r.Neto ?? 0), ((r.Total is not null && r.Total != 0) ? (decimal)r.Total : (r.Monto ?? 0)), metrica);
        }

        private static decimal ValorMetrica(decimal cantid, decimal neto, decimal total, EstadisticasMovValorMetrica metrica)
        {
            // Any metric other than net or quantity, including unknown values, uses the total
            // amount.
            return metrica switch
            {
                EstadisticasMovValorMetrica.VentaNetaConIva => neto,
                EstadisticasMovValorMetrica.Cantidad => cantid,
                EstadisticasMovValorMetrica.Total => total,
                _ => total
            };
        }
    }
}
