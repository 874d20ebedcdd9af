/*
 * Serves a paged, filtered view of the B2b event log. ParseAliasYBuscarRegistroAsync takes the raw
 * filter DTO and picks the database context from the configured alias. It turns blank or
 * non-positive filters into null, fills default dates, and hands everything to
 * BuscarRegistroAsync. That method clamps the page size, applies the shared filters and counts
 * events per type over the filtered rows. Only then does it narrow by type to count the total and
 * fetch one page, newest first.
 */
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.TiendaActividad
{
    public sealed partial class TiendaActividadService
    {
        public async Task<TiendaRegistroDTO> ParseAliasYBuscarRegistroAsync(TiendaFiltrosDTO filtros, int tamanio, int pagina, CancellationToken ct)
        {
            string alias = _config["tiendasAlias:alias"] ?? "";
            SabioDbContext.SabioDbContext db = _factory.GetContext(alias);

            // A given start date is cut to midnight; without one, the window starts seven days
            // before the current UTC time.
            DateTime? desde = filtros.FechaDesde?.Date ?? DateTime.UtcNow.AddDays(-7);
            // A given end date becomes its last tick, so a day D runs up to D 23:59:59.9999999 and
            // the whole day is included.
            DateTime? hasta = filtros.FechaHasta.HasValue ? filtros.FechaHasta.Value.Date.AddDays(1).AddTicks(-1) : DateTime.UtcNow;

            // Zero or negative account and visit numbers mean no filter.
            int? cuenta = filtros.Cuenta is > 0 ? filtros.Cuenta : null;
            int? visita = filtros.Visita is > 0 ? filtros.Visita : null;

            string? texto = string.IsNullOrWhiteSpace(filtros.Busqueda) ? null : filtros.Busqueda.Trim();
            string? tipo = string.IsNullOrWhiteSpace(filtros.Tipo) ? null : filtros.Tipo.Trim();

            return await BuscarRegistroAsync(db, desde, hasta, cuenta, visita, texto, tipo, tamanio, pagina, ct);
        }

        public async Task<TiendaRegistroDTO> BuscarRegistroAsync(SabioDbContext.SabioDbContext db,
            DateTime? desde, DateTime? hasta, int? cuenta, int? visita, string? texto, string? tipo,
            int tamanio, int pagina, CancellationToken ct)
        {
            // Example: a size of 0 becomes 50, 500 becomes 200 and 30 stays 30; a negative page
            // becomes 0, the first page.
            tamanio = tamanio <= 0 ? 50 : Math.Min(tamanio, 200);
            pagina = pagina <= 0 ? 0 : pagina;

            IQueryable<B2b_EventosModel> baseQ = db.B2b_Eventos.AsNoTracking();

            baseQ = baseQ.WhereIf(desde.HasValue, x => x.FechaCarga >= desde!.Value);
            baseQ = baseQ.WhereIf(hasta.HasValue, x => x.FechaCarga <= hasta!.Value);
            baseQ = baseQ.WhereIf(cuenta.HasValue, x => x.Cuenta == cuenta!.Value);
            baseQ = baseQ.WhereIf(visita.HasValue, x => x.Visita == visita!.Value);
            baseQ = baseQ.WhereIf(!string.IsNullOrWhiteSpace(texto), x => x.Texto != null && x.Texto.Contains(texto!));

            // The per-type counts use all filtered rows but the type filter, not just the current
            // page. Only the 50 most frequent types are kept.
            var tipos = await baseQ
                .GroupBy(x => x.Tipo)
                .Select(g => new
                {
                    Tipo = g.Key,
                    Cantidad = g.Count()
                })
                .OrderByDescending(t => t.Cantidad)
                .Take(50)
                .ToListAsync(ct);

            IQueryable<B2b_EventosModel> q = baseQ;

            if (tipo != null)
                q = q.Where(x => x.Tipo == tipo);

            int total = await q.CountAsync(ct);

            // Paging is zero-based: page 2 with size 50 skips 100 rows and returns rows 101 to 150
            // of the newest-first order.
            IQueryable<B2b_EventosModel> pageQ = q
                .OrderByDescending(x => x.FechaCarga)
                .Skip(pagina * tamanio)
                .Take(tamanio);

            List<TiendaEventoFilaDTO> items = (await pageQ.ToListAsync(ct))
                .Select(TiendaEventoFilaDTO.FromModel)
                .ToList();

            return new TiendaRegistroDTO
            {
                Lote = new TiendaLoteResultadoDTO
                {
                    Items = items,
                    TotalCount = total,
                    PageIndex = pagina,
                    PageSize = tamanio
                },
                Tipos = tipos
            };
        }
    }
}
