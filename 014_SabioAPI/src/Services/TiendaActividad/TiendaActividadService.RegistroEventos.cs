/*
 * Serves a paged store event log: it narrows events by date range, account, session and text,
 * counts them per type, then applies the optional type filter and returns one page, newest number
 * first, with the total and per-type counts.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
{
    public Task<TiendaRegistroDTO> RegistroAsync(DateTime? desde, DateTime? hasta, int tamanio, int pagina, string? tipo, string? texto, int? cuenta, int? visita, TiendaFiltrosDTO? filtros, CancellationToken ct)
        => ConBaseAsync(async (db, _) =>
        {
            await FiltrarAsync(db, filtros, ct);
            var p = Rango(desde, hasta);
            // A size of zero or less means 50, and the rest is clamped to 10..200, so 5 becomes 10
            // and 500 becomes 200.
            var tam = Math.Clamp(tamanio <= 0 ? 50 : tamanio, 10, 200);
            var pag = Math.Max(1, pagina);

            var rango = db.B2b_Eventos.AsNoTracking().Where(e => e.Fecha >= p.Desde && e.Fecha < p.Fin);
            if (cuenta is > 0) rango = rango.Where(e => e.Ctacte == cuenta);
            if (visita is > 0) rango = rango.Where(e => e.Sesion == visita);
            rango = FiltrarRegistro(db, rango);
            var t = texto?.Trim();
            if (!string.IsNullOrEmpty(t))
                rango = rango.Where(e => (e.Texto != null && e.Texto.Contains(t)) || e.Codart == t);

            // Per-type counts are taken before the type filter, so every type's count stays
            // visible whichever type is chosen.
            var porTipo = await rango
                .GroupBy(e => e.Tipo)
                .Select(g => new { Tipo = g.Key, Cantidad = g.Count() })
                .ToListAsync(ct);

            var filtrado = rango;
            var tipoLimpio = tipo?.Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(tipoLimpio))
                filtrado = filtrado.Where(e => e.Tipo == tipoLimpio);

            var total = await filtrado.CountAsync(ct);
            // Page 3 with size 50 skips 100 rows.
            var pagina_filas = await filtrado
                .OrderByDescending(e => e.Numero).Skip((pag - 1) * tam).Take(tam).ToListAsync(ct);

            return new TiendaRegistroDTO
            {
                Eventos = await TiendaActividadTextos.EventosAsync(db, pagina_filas, null, ct),
                Total = total,
                PorTipo = porTipo.ToDictionary(x => x.Tipo.Trim(), x => x.Cantidad)
            };
        }, "el registro de la tienda");
}
