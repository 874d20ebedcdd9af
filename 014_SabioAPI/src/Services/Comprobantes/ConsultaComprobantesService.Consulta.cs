/*
 * Runs a paginated voucher consult and a single-voucher detail against a database context opened
 * per company alias. The consult normalises the page and filters, counts and totals the filtered
 * rows, reads one page ordered by date and entry, then maps and enriches it. The detail finds one
 * header, enriches it the same way, loads its article lines from the contable or non-contable
 * tables, and adds replacement price, per-line amounts and a currency amount to each line.
 * ResolverRegistracionAsync is awaited with the filters before any query reads them. Exceptions
 * are logged, then returned as an error response (consult) or null (detail).
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;
using System.Runtime.CompilerServices;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Servicio de negocio para la consulta de comprobantes.
    /// Reglas del proyecto: queries en las clases de servicio, servicio async, CreateDbContext por alias de empresa.
    /// </summary>
    public partial class ConsultaComprobantesService : IConsultaComprobantesService
    {
        public async Task<ConsultaComprobantesResponseDTO> ConsultarAsync(
            ConsultaComprobantesFiltrosDTO filtros,
            string aliasEmpresa)
        {
            // A null filter object is replaced by defaults, so the rest of the method never has to
            // check for null.
            if (filtros == null)
                filtros = new ConsultaComprobantesFiltrosDTO();

            // Pages start at 1; a Pagina of 0 or -3 becomes 1, which keeps the Skip offset below
            // from going negative.
            int pagina = Math.Max(1, filtros.Pagina);
            // A size of zero or less falls back to 50, and any size is then bounded to
            // 1..PageSizeMax, so pageSize is always at least 1.
            int pageSize = Math.Clamp(filtros.PageSize <= 0 ? 50 : filtros.PageSize, 1, PageSizeMax);

            // When no alias resolves, an error response is returned and no database context is
            // created.
            string alias = ResolverAlias(aliasEmpresa);
            if (string.IsNullOrEmpty(alias))
                return ErrorResponse("No se pudo identificar la empresa.");

            try
            {
                // This runs before the context and the query are built, so ConstruirQueryFiltrada
                // reads the filters only after this call has finished with them.
                await ResolverRegistracionAsync(alias, filtros);
                using SabioDbContext.SabioDbContext sabioDbContext = _sabioDbContextFactory.CreateDbContext(alias);

                // The query is filtered but not yet paged; it is used both for the totals and for
                // the page of rows.
                var query = ConstruirQueryFiltrada(sabioDbContext, filtros);
                // The totals helper receives the query before paging. Item1 becomes TotalCount and
                // Item2 the totals DTO.
                var totales = await BuscarTotalesDashboard(sabioDbContext, query);
                int totalCount = totales.Item1;
                var totalesDto = totales.Item2;

                // Sorting by Fecha and then Asient, both descending, gives Skip/Take a fixed
                // order. For example, pagina 3 with pageSize 50 skips 100 rows and returns rows
                // 101–150. The projection reads only the columns the row type needs.
                var filasQuery = query
                 .OrderByDescending(v => v.Fecha)
                 .ThenByDescending(v => v.Asient)
                 .Skip((pagina - 1) * pageSize)
                 .Take(pageSize)
                 .Select(v => new ComprobanteConsultaFila
                 {
                     Fecanu = v.Fecanu,
                     Fecha = v.Fecha,
                     Fecven = v.Fecven,
                     Compro = v.Compro,
                     Nrocom = v.Nrocom,
                     Nomcta = v.Nomcta,
                     Signo = v.Signo,
                     Total = v.Total,
                     Saldo = v.Saldo,
                     Nomest = v.Nomest,
                     Observ = v.Observ,
                     Tasa = v.Tasa,
                     Descen = v.Descen,
                     Aplica = v.Aplica,
                     Asient = v.Asient,
                     Ctacte = v.Ctacte,
                     Tabla = v.Tabla,
                     Tipcom = v.Tipcom,
                     Respon = v.Respon,
                     Deposi = v.Deposi,
                     Totcos = v.Totcos,
                     Totvta = v.Totvta,
                     Rentab = v.Rentab,
                     Numest = v.Numest,
                     Contra = v.Contra,
                     Nrocae = v.Nrocae,
                     Nven = v.Nven,
                     Numtra = v.Numtra,
                     Numcho = v.Numcho,
                     Numveh = v.Numveh
                 });
                // Only this statement fetches row data, and it fetches a single page.
                var filas = await filasQuery.ToListAsync();

                // Each row is mapped, then filled from the database and marked for liquidation.
                // This runs before the weighted discount, which reads the finished items.
                var items = filas.Select(MapToItemDto).ToList();
                await EnriquecerConDbAsync(sabioDbContext, items);
                await CompletarEsLiquidacionAsync(sabioDbContext, alias, items);

                // PorDescPonderado is computed from the items of the current page and overwrites
                // the value in the totals DTO.
                totalesDto.PorDescPonderado = CalcularPorDescPonderado(items);

                // For example, 101 rows with pageSize 50 gives ceiling(2.02) = 3 pages.
                int totalPaginas = pageSize > 0
                    ? (int)Math.Ceiling(totalCount / (double)pageSize)
                    : 0;

                return new ConsultaComprobantesResponseDTO
                {
                    Success = true,
                    Items = items,
                    Totales = totalesDto,
                    TotalCount = totalCount,
                    Pagina = pagina,
                    PageSize = pageSize,
                    TotalPaginas = totalPaginas
                };
            }
            catch (Exception ex)
            {
                // The using declaration disposes the context. The caller receives a Success=false
                // response instead of the exception.
                MyLogger.logger.Error(ex, "ConsultaComprobantesService.ConsultarAsync");
                return ErrorResponse("Error al consultar comprobantes.");
            }
        }

        /// <summary>
        /// Obtiene la cabecera y los renglones del comprobante y enriquece cada renglón con
        /// precio de reposición, costo y monto en divisa.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1310:Specify StringComparison", Justification = "Translated by EF Core")]
        public async Task<ComprobanteDetalleDTO?> ObtenerDetalleAsync(
            ComprobanteDetalleRequestDTO request,
            string aliasEmpresa)
        {
            // Only the tables the consult's rows carry are accepted; anything else yields null with no query run.
            if (request.Tabla != TablaContables && request.Tabla != TablaNoContables)
                return null;

            // An unresolved alias gives null, the same result as an unsupported Tabla.
            string alias = ResolverAlias(aliasEmpresa);
            if (string.IsNullOrEmpty(alias))
                return null;

            try
            {
                using SabioDbContext.SabioDbContext sabioDbContext = _sabioDbContextFactory.CreateDbContext(alias);

                // Filters built from the request are passed to ResolverRegistracionAsync before
                // the header is read.
                ConsultaComprobantesFiltrosDTO filtrosConsultar = BuildFiltrosCabeceraDesdeDetalle(request);
                await ResolverRegistracionAsync(alias, filtrosConsultar);

                // Asient and Tabla select one header; Aplica, Ctacte and Tipcom narrow it only when
                // given (the assistant's tool sends Asient and Tabla alone).
                var soloCabecera = await sabioDbContext.Set<V_Comprobantes_BaseModel>()
                    .AsNoTracking()
                    .Where(v =>
                        (request.Aplica == 0 || v.Aplica == request.Aplica)
                        && v.Asient == request.Asient
                        && (request.Ctacte == 0 || v.Ctacte == request.Ctacte)
                        && v.Tabla == request.Tabla
                        && (request.Tipcom == null || v.Tipcom == request.Tipcom))
                    .Select(v => new ComprobanteConsultaFila
                    {
                        Fecanu = v.Fecanu,
                        Fecha = v.Fecha,
                        Fecven = v.Fecven,
                        Compro = v.Compro,
                        Nrocom = v.Nrocom,
                        Nomcta = v.Nomcta,
                        Signo = v.Signo,
                        Total = v.Total,
                        Saldo = v.Saldo,
                        Nomest = v.Nomest,
                        Observ = v.Observ,
                        Tasa = v.Tasa,
                        Descen = v.Descen,
                        Aplica = v.Aplica,
                        Asient = v.Asient,
                        Ctacte = v.Ctacte,
                        Tabla = v.Tabla,
                        Tipcom = v.Tipcom,
                        Respon = v.Respon,
                        Deposi = v.Deposi,
                        Totcos = v.Totcos,
                        Totvta = v.Totvta,
                        Rentab = v.Rentab,
                        Numest = v.Numest,
                        Contra = v.Contra,
                        Nrocae = v.Nrocae,
                        Nven = v.Nven,
                        Numtra = v.Numtra,
                        Numcho = v.Numcho,
                        Numveh = v.Numveh
                    })
                    .FirstOrDefaultAsync();

                // With no matching header, null is returned and no lines are queried. When the
                // optional parts of the key are 0 or null, several rows can match and the first
                // one returned is used.
                if (soloCabecera == null)
                    return null;

                // The single header is placed in a list so it goes through the same list-based
                // enrichment as consult rows and shows the same derived values.
                var cabJoin = new List<ConsultaComprobantesItemDTO> { MapToItemDto(soloCabecera) };
                await EnriquecerConDbAsync(sabioDbContext, cabJoin);
                await CompletarEsLiquidacionAsync(sabioDbContext, alias, cabJoin);
                var cabecera = cabJoin[0];


                // Each Desde/Hasta pair is given one value, which pins the lines to one current
                // account, record, account and fiscal year. Leading zeros are removed from the
                // account, so "000123" becomes "123".
                ConsultaComprobantesFiltrosDTO filtrosRenglones = new ConsultaComprobantesFiltrosDTO
                {
                    NumeroCtacteDesde = request.Ctacte,
                    NumeroCtacteHasta = request.Ctacte,
                    NumeroRegistroDesde = request.Aplica,
                    NumeroRegistroHasta = request.Aplica,
                    NumeroCuentaDesde = cabecera.Cuenta.TrimStart('0'),
                    NumeroCuentaHasta = cabecera.Cuenta.TrimStart('0'),
                    EjercicioIdDesde = request.EjercicioId,
                    EjercicioIdHasta = request.EjercicioId,
                };

                // No article code is passed, so the lines are not narrowed to a single article.
                var renglones = await ObtenerRenglonesAsync(
                    sabioDbContext,
                    alias,
                    request.Asient,
                    request.Aplica,
                    request.Tipcom,
                    request.Tabla,
                    request.FecharegistracionHastaEti,
                    soloCabecera.Compro,
                    cabecera.Cuenta.TrimStart('0'),
                    null,
                    filtrosRenglones);

                // Enriquecimiento inline: cada renglón recibe costo, precio de reposición y monto en divisa en la misma petición.
                await EnriquecerRenglonesAsync(sabioDbContext, renglones);

                ComprobanteDetalleDTO? comprobanteDetalle = new ComprobanteDetalleDTO { Cabecera = cabecera, Renglones = renglones };
                return comprobanteDetalle;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ConsultaComprobantesService.ObtenerDetalleAsync");
                return null;
            }
        }

        /// <summary>
        /// Fills in values on the given lines in place and returns nothing. Callers see the results
        /// in the same list.
        /// </summary>
        public async Task EnriquecerRenglonesAsync(
            SabioDbContext.SabioDbContext contextoSabio,
            List<ComprobanteDetalleRenglonDTO>? renglones)
        {
            // With no lines, or no line that has an article code, the method returns early. That
            // early return also skips the per-line amount calculation further down.
            if (renglones == null || renglones.Count == 0) return;
            var conCodigo = renglones.Where(r => !string.IsNullOrWhiteSpace(r.Codigo)).ToList();
            if (conCodigo.Count == 0) return;

            // The flag stays false when the SQL resource is missing or its query fails. Such a
            // failure is logged as a warning, and the replacement-price lookup is skipped instead
            // of stopping the enrichment.
            bool mostrarReposicion = false;
            try
            {
                string? sql = await ObtenerSql(contextoSabio, "ShowPrecioReposicion.sql");
                if (!string.IsNullOrWhiteSpace(sql))
                    mostrarReposicion = await contextoSabio.Database.SqlQuery<bool>(FormattableStringFactory.Create(sql)).FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "EnriquecerRenglonesAsync.ShowPrecioReposicion");
            }

            if (mostrarReposicion)
            {
                // The replacement price is found through a chain: article code → ArtItem in
                // Articulos → BarraPrin in Articulos1X1 → Cosrep in Articulos by that barcode.
                var codigos = conCodigo.Select(r => r.Codigo!).Distinct().ToList();

                var artItem = await contextoSabio.Set<ArticulosBaseModel>()
                    .Where(a => codigos.Contains(a.Codigo)).ToDictionaryAsync(a => a.Codigo, a => a.ArtItem);

                // Only articles that have an item id take part in the barcode lookup.
                var codItems = artItem.Values.Where(v => v.HasValue).Select(v => v!.Value).Distinct().ToList();
                var barraPorItem = await contextoSabio.Set<Articulos1X1BaseModel>()
                    .Where(a => codItems.Contains(a.ArtitemId))
                    .ToDictionaryAsync(a => a.ArtitemId, a => a.BarraPrin);

                // Each coded line contributes its main barcode, or null when it has no item or
                // barcode. The callee discards the null and blank entries.
                var artitemP = mostrarReposicion ? await ObtenerArtitemPreciosReposicionAsync(
                        contextoSabio,
                        [.. conCodigo.Select(r => artItem.TryGetValue(r.Codigo!, out var id) && id.HasValue && barraPorItem.TryGetValue((int)id, out var bp) ? bp : null).Distinct()]) : new Dictionary<string, ReListaPreciosReposicionDTO>();

                // Every line is first set to 0, so a line with no code, item, barcode or price
                // ends with a replacement price of 0.
                foreach (var renglon in renglones!)
                {
                    renglon.PrecioReposicion = 0;
                    if (string.IsNullOrWhiteSpace(renglon.Codigo)) continue;

                    renglon.ArtItem = artItem.TryGetValue(renglon.Codigo, out var id) && id.HasValue ? id : null;
                    var codbarr = renglon.ArtItem != null && barraPorItem.TryGetValue((int)renglon.ArtItem, out var brr) ? brr : null;
                    // A missing barcode finds no entry in the price dictionary and leaves the
                    // price at 0.
                    renglon.PrecioReposicion = artitemP.TryGetValue(codbarr ?? string.Empty, out var re) ? re.PrecioReposicion : 0;
                }
            }

            try
            {
                // When this resource is missing, sql is null and every MontoDivisaLinea below is
                // set to 0.
                string? sql = await ObtenerSql(contextoSabio, "EnriquecerRenglon.sql");

                foreach (var r in renglones!)
                {
                    // A replacement price below 1 falls back to the line's Pcosto; for example, a
                    // price of 0 with Pcosto 80 gives 80.
                    r.PrecioReposicion = r.PrecioReposicion < 1 ? r.Pcosto : r.PrecioReposicion;
                    // Example: Cantidad 2 and Monto 300 give Montolineafin 6 and Montolinea
                    // (300/2)−(6/2) = 147. Below a quantity of 1 there is no division, for example
                    // Cantidad 0.5 and Monto 100 give 0.5 and 99.5, which also avoids dividing by
                    // a zero quantity.
                    r.Montolineafin = r.Cantidad * (r.Monto / 100);
                    r.Montolinea = r.Cantidad < 1
                        ? r.Monto - r.Montolineafin
                        : (r.Monto / r.Cantidad) - (r.Montolineafin / r.Cantidad);

                    // Only lines with a currency code get a calculated amount. That code is set
                    // from the header's currency when that currency is marked as foreign.
                    r.MontoDivisaLinea = sql == null || r.Divisa == null
                        ? 0 : await VGestionDataSetExtensions.CalcularMontoDivisaLineaSabioAsync(contextoSabio, r, sql);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop. Lines already processed keep their new values, and
                // the remaining lines are left as they were.
                MyLogger.logger.Error(ex, "Error al calcular MontoDivisaLinea.");
            }
        }

        /// <summary>
        /// Renglones de artículos del comprobante: de DETMOVCONTABLES por asiento (tabla MOVCONTABLES) o de
        /// DETMOVNOCONART por número interno de la cabecera (tabla MOVNOCONTABLES), en su orden, con la divisa
        /// de la cabecera cuando su moneda es divisa. El resto de la clave ya eligió la cabecera.
        /// </summary>
        private static async Task<List<ComprobanteDetalleRenglonDTO>> ObtenerRenglonesAsync(
            SabioDbContext.SabioDbContext db, string alias, int asient, int aplica, short? tipcom, string tabla,
            DateTime fechaHastaEti, string compro, string cuenta, string? codart, ConsultaComprobantesFiltrosDTO filtros)
        {
            // Tabla picks the source: contable headers are found by Asient, and non-contable
            // headers by Numint using the same asient value.
            bool contable = tabla == TablaContables;
            short? moneda = contable
                ? await db.Movcontables.AsNoTracking().Where(m => m.Asient == asient).Select(m => (short?)m.Moneda).FirstOrDefaultAsync()
                : await db.Movnocontables.AsNoTracking().Where(m => m.Numint == asient).Select(m => m.Moneda).FirstOrDefaultAsync();
            // A currency code is returned only when the header's currency is flagged Esdivisa.
            // Otherwise divisa is null.
            string? divisa = await db.Monedas.AsNoTracking()
                .Where(m => m.Numero == moneda && m.Esdivisa == true).Select(m => m.Codigo).FirstOrDefaultAsync();

            // Contable lines are read by Asient, ordered by Reglon, and numbered by Reglon.
            // Non-contable lines are read by Numero, ordered by Orden then Numint, and numbered by
            // Numint. Monto is the quantity times the unit price, with a missing price counting as
            // 0; for example, 3 × 12.5 = 37.5.
            var renglones = contable
                ? await db.Detmovcontables.AsNoTracking().Where(d => d.Asient == asient).OrderBy(d => d.Reglon)
                    .Select(d => new ComprobanteDetalleRenglonDTO
                    {
                        NumeroLinea = d.Reglon, Codigo = d.Codart, Descripcion = d.Descri ?? string.Empty, Cantidad = d.Cantid,
                        Monto = d.Cantid * (d.Preuni ?? 0), Pcosto = d.Cosrep ?? 0, Importe2 = d.Preuni
                    }).ToListAsync()
                : await db.Detmovnoconart.AsNoTracking().Where(d => d.Numero == asient).OrderBy(d => d.Orden).ThenBy(d => d.Numint)
                    .Select(d => new ComprobanteDetalleRenglonDTO
                    {
                        NumeroLinea = d.Numint, Codigo = d.Codart, Descripcion = d.Descri ?? string.Empty, Cantidad = d.Cantid ?? 0,
                        Monto = (d.Cantid ?? 0) * (d.Preuni ?? 0), Pcosto = d.Cosrep ?? 0, Importe2 = d.Preuni
                    }).ToListAsync();
            // Every line carries the header's currency code, or null when the header's currency is
            // not foreign.
            renglones.ForEach(r => r.Divisa = divisa);
            return renglones;
        }

        /// <summary>
        /// Texto de una consulta guardada como recurso del proyecto (src/Sql/nombre); null si no está.
        /// </summary>
        private static async Task<string?> ObtenerSql(SabioDbContext.SabioDbContext contextoSabio, string nombre)
        {
            // Embedded resources are matched by suffix, ignoring case: "EnriquecerRenglon.sql"
            // matches any name ending in ".EnriquecerRenglon.sql". If several names match, the
            // first one listed is used.
            var ensamblado = typeof(ConsultaComprobantesService).Assembly;
            string? recurso = ensamblado.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + nombre, StringComparison.OrdinalIgnoreCase));
            if (recurso == null) return null;
            using var lector = new StreamReader(ensamblado.GetManifestResourceStream(recurso)!);
            return await lector.ReadToEndAsync();
        }

        /// <summary>
        /// Precio de reposición (costo de reposición del artículo) por código de barras principal.
        /// </summary>
        private static async Task<Dictionary<string, ReListaPreciosReposicionDTO>> ObtenerArtitemPreciosReposicionAsync(
            SabioDbContext.SabioDbContext contextoSabio, List<string?> barras)
        {
            // Null and blank barcodes are removed, so only real codes reach the Contains filter.
            var codigos = barras.Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
            var precios = await contextoSabio.Articulos.AsNoTracking()
                .Where(a => codigos.Contains(a.Codbar))
                .Select(a => new ReListaPreciosReposicionDTO { Codbar = a.Codbar!, PrecioReposicion = a.Cosrep ?? 0 })
                .ToListAsync();
            // When articles share a barcode, only the first price found is kept, which stops
            // ToDictionary from failing on repeated keys.
            return precios.GroupBy(p => p.Codbar).ToDictionary(g => g.Key, g => g.First());
        }
    }
}
