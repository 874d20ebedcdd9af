/*
 * Reads voucher headers from Ascontab, leaving out rows flagged Fondos, in two ways: a filtered,
 * paged listing and a lookup by a batch of (Tipo, Nro) keys. Both map rows to
 * ConsultaComprobantesItemDTO with the same rules for CodigoTercero and SubTotalIva. Line details
 * come from one of three tables, chosen by a table-name argument. Each public method opens its own
 * SabioDbContext, disposes it on return, and queries without change tracking. ObtenerDetalleAsync
 * hands its context to the private ObtenerRenglonesAsync.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Read-only: paginated list and batch header lookup for fast DataGrid load.
    /// Source: ERP tables (Ascontab, Detasientos, Det_Mov_Articulos, Detmovnoconart).
    /// </summary>
    public partial class ConsultaComprobantesService : IConsultaComprobantesService
    {
        public async Task<ConsultaComprobantesListadoDTO> ObtenerListadoAsync(
            int? pagina,
            int? tamanoPagina,
            short? tipoCompaFiltro,
            string? codigoCliente,
            short? nroComprobante,
            short? desde,
            short? hasta,
            string? sync = null,
            CancellationToken cancellationToken = default)
        {
            // Page size defaults to 25 and is held to 1..200, so 500 becomes 200 and 0 becomes 1.
            // The page number defaults to 1 and is never below 1.
            int pageSize = Math.Clamp(tamanoPagina ?? 25, 1, 200);
            int page = Math.Max(pagina ?? 1, 1);

            using var db = new SabioDbContext.SabioDbContext();

            IQueryable<SabioDbContext.AscontabModel> q = db.Ascontab
                .AsNoTracking()
                .Where(w => !w.Fondos);

            // Each filter is applied only when its argument is given, so calling with all nulls
            // lists every non-Fondos header.
            if (tipoCompaFiltro.HasValue)
                q = q.Where(w => w.Tipo == tipoCompaFiltro.Value);

            if (!string.IsNullOrWhiteSpace(codigoCliente))
            {
                // The code is trimmed, and each column is compared after trimming, so padded
                // stored values still match. A row is kept if any one of Codcli, Codven, Codpro or
                // Aux1 matches.
                string cod = codigoCliente.Trim();
                q = q.Where(w =>
                    (w.Codcli != null && w.Codcli == cod) ||
                    (w.Codcli != null && w.Codcli.Trim() == cod) ||
                    (w.Codven != null && w.Codven.Trim() == cod) ||
                    (w.Codpro != null && w.Codpro.Trim() == cod) ||
                    (w.Aux1 != null && w.Aux1.Trim() == cod));
            }

            // An exact number takes precedence, and desde and hasta are then ignored. Otherwise
            // each bound is optional and inclusive.
            if (nroComprobante.HasValue)
                q = q.Where(w => w.Nro == nroComprobante.Value);
            else
            {
                if (desde.HasValue)
                    q = q.Where(w => w.Nro >= desde.Value);
                if (hasta.HasValue)
                    q = q.Where(w => w.Nro <= hasta.Value);
            }

            // Newest Fecha comes first, with ties broken by Numero, so Skip and Take see a fixed
            // order and pages don't overlap.
            q = q.OrderByDescending(o => o.Fecha).ThenByDescending(o => o.Numero);

            // The count runs on the fully filtered query as its own round trip, before paging.
            int total = await q.CountAsync(cancellationToken).ConfigureAwait(false);
            // For example, 51 rows with a page size of 25 give 3 pages, and 0 rows give 0 pages.
            int totalPages = total == 0 ? 0 : (int)Math.Ceiling(total / (double)pageSize);

            // A page past the end is pulled back to the last one: page 9 with 3 pages returns page
            // 3, and Pagina reports 3. With no rows, the page stays as requested and Skip yields
            // nothing.
            if (totalPages > 0 && page > totalPages)
                page = totalPages;

            // Only the needed columns are selected here. The DTO mapping happens in memory
            // afterwards.
            var ms = await q
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(s => new
                {
                    s.Numero,
                    s.Detalle,
                    s.Fecha,
                    s.Nombre,
                    s.Codcli,
                    s.Codven,
                    s.Codpro,
                    s.Aux1,
                    s.Totalpre,
                    s.Importe1,
                    s.Iva1,
                    s.Iva2,
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // CodigoTercero takes Codcli unless it is null or a single space, otherwise Aux1,
            // otherwise empty. SubTotalIva is null only when both IVA values are null; a single
            // missing value counts as zero, so Iva1 10.5 with Iva2 null gives 10.5.
            List<ConsultaComprobantesItemDTO> items = ms
                .Select(s =>
                {
                    decimal? iva1 = s.Iva1;
                    decimal? iva2 = s.Iva2;
                    return new ConsultaComprobantesItemDTO
                    {
                        Numero = s.Numero,
                        Detalle = s.Detalle,
                        Fecha = s.Fecha,
                        DetalleCliente = (s.Nombre ?? string.Empty).Trim(),
                        DetalleVendedor = (s.Codven ?? string.Empty).Trim(),
                        DetalleProveedor = (s.Codpro ?? string.Empty).Trim(),
                        CodigoTercero = (s.Codcli != null && s.Codcli != " " ? s.Codcli : s.Aux1) ?? string.Empty,
                        Total = s.Totalpre,
                        SubTotalGravado = s.Importe1,
                        SubTotalIva = (iva1 == null && iva2 == null) ? null : (decimal?)((iva1 ?? decimal.Zero) + (iva2 ?? decimal.Zero)),
                        ImpuestosInternos = null,
                    };
                })
                .ToList();

            return new ConsultaComprobantesListadoDTO
            {
                Pagina = page,
                TamanoPagina = pageSize,
                TotalRegistros = total,
                TotalPaginas = totalPages,
                Items = items,
            };
        }

        public async Task<List<ConsultaComprobantesItemDTO>> ObtenerEncabezadosPorLoteAsync(
            IEnumerable<(short Tipocompa, short Nroascontab)> comprobantes,
            CancellationToken cancellationToken = default)
        {
            // A null or empty input returns an empty list without opening a context.
            var lista = comprobantes?.ToList();
            if (lista == null || lista.Count == 0)
                return new List<ConsultaComprobantesItemDTO>();

            // Deduplicate: (TipoCompa, NroAscontab)
            var claves = new HashSet<(short, short)>(lista);

            using var db = new SabioDbContext.SabioDbContext();

            IQueryable<SabioDbContext.AscontabModel> q = db.Ascontab
                .AsNoTracking()
                .Where(w => !w.Fondos);

            // One filter per requested key, combined into a single query.
            IQueryable<SabioDbContext.AscontabModel>? filtrado = null;
            // Each distinct key adds its own Where, and these are joined with Concat into one
            // query. Because the input holds at least one key, filtrado is non-null afterwards. No
            // ordering is applied, and keys with no matching row simply add nothing.
            foreach (var (t, n) in claves)
            {
                var parte = q.Where(w => w.Tipo == t && w.Nro == n);
                filtrado = filtrado == null ? parte : filtrado.Concat(parte);
            }
            q = filtrado!;

            // The mapping runs inside the query, following the same rules as the listing.
            var items = await q
                .Select(s => new ConsultaComprobantesItemDTO
                {
                    Numero = s.Numero,
                    Detalle = s.Detalle,
                    Fecha = s.Fecha,
                    DetalleCliente = (s.Nombre ?? string.Empty).Trim(),
                    DetalleVendedor = (s.Codven ?? string.Empty).Trim(),
                    DetalleProveedor = (s.Codpro ?? string.Empty).Trim(),
                    CodigoTercero = ((s.Codcli != null && s.Codcli != " ") ? s.Codcli : s.Aux1) ?? string.Empty,
                    Total = s.Totalpre,
                    SubTotalGravado = s.Importe1,
                    SubTotalIva = (s.Iva1 == null && s.Iva2 == null) ? (decimal?)null : (decimal?)((s.Iva1 ?? 0m) + (s.Iva2 ?? 0m)),
                    ImpuestosInternos = null,
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            return items;
        }

        /// <summary>
        /// Opens a context for the duration of the call and delegates the table choice and mapping
        /// to ObtenerRenglonesAsync.
        /// </summary>
        public async Task<List<ComprobanteDetalleRenglonDTO>> ObtenerDetalleAsync(
            string tabla,
            int asient,
            CancellationToken cancellationToken = default)
        {
            using var db = new SabioDbContext.SabioDbContext();

            return await ObtenerRenglonesAsync(asient, tabla, db);
        }

        private static async Task<List<ComprobanteDetalleRenglonDTO>> ObtenerRenglonesAsync(
            int asient,
            string tabla,
            SabioDbContext.SabioDbContext db)
        {
            // The table name is compared without regard to case.
            if (tabla.Equals(TablaContables, StringComparison.OrdinalIgnoreCase))
            {
                // Accounting lines are matched on Numero and ordered by Reglon. Monto goes to
                // Cantidad when Tipo is "D" and to Importe2 when it is "H"; any other Tipo leaves
                // both at 0. The mapping is done in memory after loading.
                var rows = await db.Detasientos.AsNoTracking()
                    .Where(d => d.Numero == asient)
                    .OrderBy(d => d.Reglon)
                    .ToListAsync();
                return rows.Select(d => new ComprobanteDetalleRenglonDTO
                {
                    Codigo = d.Cuenta,
                    Descripcion = d.Observ ?? string.Empty,
                    Cantidad = d.Tipo == "D" ? d.Monto : 0m,
                    Importe2 = d.Tipo == "H" ? d.Monto : 0m,
                    Observ = d.Observ
                }).ToList();
            }

            if (tabla.Equals(TablaStock, StringComparison.OrdinalIgnoreCase))
            {
                // Stock lines are matched on Nroint and ordered by Numero. A missing Cantid
                // becomes 0.
                var rows = await db.Det_Mov_Articulos.AsNoTracking()
                    .Where(d => d.Nroint == asient)
                    .OrderBy(d => d.Numero)
                    .Select(d => new ComprobanteDetalleRenglonDTO
                    {
                        Codigo = d.Articu,
                        Descripcion = string.Empty,
                        Cantidad = d.Cantid ?? 0m,
                        Importe2 = null,
                        Observ = null
                    })
                    .ToListAsync();
                return rows;
            }

            // Any other table name falls through to Detmovnoconart, matched on Numero and ordered
            // by Numint, with the unit price placed in Importe2.
            var detRows = await db.Detmovnoconart.AsNoTracking()
                .Where(d => d.Numero == asient)
                .OrderBy(d => d.Numint)
                .Select(d => new ComprobanteDetalleRenglonDTO
                {
                    Codigo = d.Codart,
                    Descripcion = d.Descri ?? string.Empty,
                    Cantidad = d.Cantid ?? 0m,
                    Importe2 = d.Preuni,
                    Observ = null
                })
                .ToListAsync();

            return detRows;
        }
    }
}
