using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services.BuhoV2;

// Stock TEÓRICO de COTIZACIÓN/PEDIDO:
//   stock_teórico por (depósito, artículo) = Σ movimientos.cantid − Σ detmovnoconart.prepar(recientes)
//   · movimientos: sumatoria neta de IStockService.QueryMovimientosArticulos.
//   · prepar = unidades reservadas por cot/pedido ABIERTO (comprobantes Cfg.Comprobantes,
//     estados Cfg.EstadoDisponible|Cfg.EstadoFinal, últimos 30 días, sin anular).
//   · NULL→0 en ambos casos (COALESCE(cantid,0)/COALESCE(prepar,0)).
internal static class BuhoStockEsperado
{
    private const int DiasPreparados = 30;
    private const int Tanda = 400;

    /// <summary>
    /// Stock teórico del pedido abierto por par (ubicar, codart). Clave = (Ubicar, CodArt.Trim()).
    /// </summary>
    internal static async Task<Dictionary<(int Ubicar, string CodArt), decimal>> CalcularAsync(
        SabioDbContext.SabioDbContext db, IStockService stock, BuhoPedidosService.Config cfg, IReadOnlyCollection<(int Ubicar, string CodArt)> pares)
    {
        // Keys compare the code case-sensitively after trimming, unlike the batching above.
        var teorico = new Dictionary<(int, string), decimal>();
        if (pares.Count == 0) return teorico;

        // The window is measured from local midnight, not from now, so a document dated exactly
        // thirty days before today still counts as a reservation.
        var desde      = DateTime.Today.AddDays(-DiasPreparados);
        var estados    = new List<short> { cfg.EstadoDisponible, cfg.EstadoFinal };
        var comprobs   = cfg.Comprobantes;

        // Codes are deduplicated ignoring case, and each batch holds up to 400 of them to keep the
        // list sent to the database small.
        var codigos = pares.Select(p => p.CodArt).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var codTanda in codigos.Chunk(Tanda))
        {
            var codigos2    = codTanda.ToList();
            // Only warehouses paired with a code in this batch are queried, so an unpaired
            // warehouse and code combination in the same batch can still appear in the results.
            var ubicaciones = pares.Where(p => codigos2.Contains(p.CodArt, StringComparer.OrdinalIgnoreCase)).Select(p => p.Ubicar).Distinct().ToList();

            // ── Movimientos: SUMATORIA NETA por (ubicar, codart) (cantid puede ser negativa).
            var qMov = stock.QueryMovimientosArticulos(db, null, null, codigos2, ubicaciones);
            var filas = await qMov
                .GroupBy(v => new { v.Ubicar, v.Codart })
                .Select(g => new { g.Key.Ubicar, g.Key.Codart, Cantidad = g.Sum(v => v.Cantid ?? 0) })
                .ToListAsync();
            // Rows with a null code are skipped, and codes are trimmed so their keys match the
            // trimmed keys of reservations and pairs.
            foreach (var f in filas.Where(f => f.Codart != null))
                teorico[(f.Ubicar, f.Codart!.Trim())] = f.Cantidad;

            // ── Reservas de cot/pedido ABIERTO: Detmovnoconart.Prepar, sumado por grupo (ubicar, codart)
            // y restado del neto de movimientos.
            var reservas = await db.Detmovnoconart
                .AsNoTracking()
                .Join(db.Movnocontables.AsNoTracking(),
                      d => d.Numero, v => v.Numint,
                      (d, v) => new { d, v })
                .Where(x => x.v.Fecanu == null &&
                            comprobs.Contains(x.v.Compro) &&
                            estados.Contains(x.v.Estado) &&
                            x.v.Fecha >= desde &&
                            x.d.Estado == 2 &&
                            codigos2.Contains(x.d.Codart) &&
                            ubicaciones.Contains(x.d.Ubicar))
                .GroupBy(x => new { x.d.Ubicar, x.d.Codart }, x => x.d)
                .Select(g => new { g.Key.Ubicar, g.Key.Codart, Cantidad = g.Sum(x => x.Prepar ?? 0) })
                .ToListAsync();

            foreach (var r in reservas)
            {
                var clave = (r.Ubicar, r.Codart.Trim());
                // A reservation with no movements starts from zero, so 5 units reserved gives -5.
                teorico[clave] = teorico.GetValueOrDefault(clave) - r.Cantidad;
            }
        }

        // Pares sin movimientos ni reservas ⇒ teórico = 0.
        foreach (var p in pares)
            teorico.TryAdd((p.Ubicar, p.CodArt.Trim()), 0m);

        return teorico;
    }
}
