/*
 * Counts how often each voucher code appears in four movement tables among rows dated on or after
 * one year before today. Each table is grouped and counted in the database, and the local helper
 * adds the counts per code in memory.
 */
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
namespace SabioAPI.Services.Playground
{
    public sealed partial class PlaygroundService
    {
        /// <summary>
        ///     Frecuencia de uso de cada comprobante en los movimientos del ultimo año.
        /// </summary>
        private static async Task<Dictionary<string, long>> DictionarioConceptosFrecuentesAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            DateTime desde = DateTime.Today.AddYears(-1);
            // Codes that differ only in case share one entry, keyed by the spelling seen first.
            Dictionary<string, long> usos = new(StringComparer.OrdinalIgnoreCase);
            void Sumar(IEnumerable<(string Clave, int N)> filas)
            {
                foreach ((string Clave, int N) fila in filas)
                {
                    // Null or blank codes are skipped rather than counted.
                    if (string.IsNullOrWhiteSpace(fila.Clave)) continue;
                    // A missing key leaves actual at zero, so the first occurrence stores just N.
                    usos.TryGetValue(fila.Clave, out long actual);
                    usos[fila.Clave] = actual + fila.N;
                }
            }
            // The queries are awaited one after another because a single context cannot run
            // overlapping queries.
            var gcon = await db.Movcontables.AsNoTracking()
                .Where(m => m.Fecha >= desde)
                .GroupBy(m => m.Compro)
                .Select(g => new { g.Key, N = g.Count() })
                .ToListAsync(ct);
            Sumar(gcon.Select(x => (x.Key, x.N)));
            var gnc = await db.Movnocontables.AsNoTracking()
                .Where(m => m.Fecha >= desde)
                .GroupBy(m => m.Compro)
                .Select(g => new { g.Key, N = g.Count() })
                .ToListAsync(ct);
            Sumar(gnc.Select(x => (x.Key, x.N)));
            var marts = await db.Mov_Articulos.AsNoTracking()
                .Where(m => m.Fecha >= desde)
                .GroupBy(m => m.Compro)
                .Select(g => new { g.Key, N = g.Count() })
                .ToListAsync(ct);
            Sumar(marts.Select(x => (x.Key, x.N)));
            var cancgrp = await db.Cancelatorios.AsNoTracking()
                .Where(m => m.Fecha >= desde)
                .GroupBy(m => m.Compro)
                .Select(g => new { g.Key, N = g.Count() })
                .ToListAsync(ct);
            Sumar(cancgrp.Select(x => (x.Key, x.N)));
            // Codes unused during the period are absent from the map, not zero.
            return usos;
        }
    }
}
