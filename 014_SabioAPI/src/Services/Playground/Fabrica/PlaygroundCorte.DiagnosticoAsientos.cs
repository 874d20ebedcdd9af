/*
 * Fills a cut diagnostic from journal entries: one grouped query yields per-month counts and date
 * bounds, from which the range and the suggested cuts are computed in memory, and a second query
 * counts future-dated entries.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground.Fabrica
{
    public sealed partial class PlaygroundCorte : IProcesoLargo
    {
        /// <summary>Completa el diagnóstico con el rango de fechas de los asientos, los asientos con
        /// fecha posterior a hoy y las fechas de corte sugeridas (cierres de mes recientes) con la
        /// cantidad de asientos históricos y de producción de cada una.</summary>
        private static async Task CompletarAsientosAsync(PlaygroundCorteDiagnosticoDTO r, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            var porMes = await db.Asientos.AsNoTracking()
                .GroupBy(a => new { a.Fecha.Year, a.Fecha.Month })
                .Select(g => new { g.Key.Year, g.Key.Month, Cantidad = g.LongCount(), Desde = g.Min(a => a.Fecha), Hasta = g.Max(a => a.Fecha) })
                .ToListAsync(ct);
            // With no entries the diagnostic keeps its range, warnings and suggestions unset.
            if (porMes.Count == 0)
            {
                return;
            }

            r.AsientosDesde = porMes.Min(m => m.Desde);
            r.AsientosHasta = porMes.Max(m => m.Hasta);
            DateTime hoy = DateTime.Today;
            // DateTime.Today is midnight, so entries later today with a time part also count as
            // future.
            r.AsientosFuturos = await db.Asientos.CountAsync(a => a.Fecha > hoy, ct);
            if (r.AsientosFuturos > 0)
            {
                r.Avisos.Add($"{r.AsientosFuturos:N0} asientos tienen fecha posterior a hoy (hasta el {r.AsientosHasta:dd/MM/yyyy}): quedan en la producción.");
            }

            long total = porMes.Sum(m => m.Cantidad);
            // Last day of the previous month; on 15 Mar 2024 this is 29 Feb 2024.
            DateTime ultimoCerrado = new DateTime(hoy.Year, hoy.Month, 1).AddDays(-1);
            // Stepping back from the first of the next month and subtracting a day gives true
            // month ends (29 Feb, 31 Jan, 31 Dec, 30 Nov); Append keeps ultimoCerrado even if it
            // precedes the data, and Distinct drops its repeat.
            IEnumerable<DateTime> fechas = Enumerable.Range(0, 4)
                .Select(i => ultimoCerrado.AddDays(1).AddMonths(-i).AddDays(-1))
                .Where(f => r.AsientosDesde <= f)
                .Take(3)
                .Append(ultimoCerrado)
                .Distinct();
            foreach (DateTime fecha in fechas)
            {
                // A month counts as historical when its first day is on or before the cut, so the
                // cut's own month is included.
                long historica = porMes.Where(m => new DateTime(m.Year, m.Month, 1) <= fecha).Sum(m => m.Cantidad);
                if (historica > 0)
                {
                    r.Sugeridas.Add(new PlaygroundFechaCorteSugeridaDTO { Fecha = fecha, Historica = historica, Produccion = total - historica });
                }
            }
        }
    }
}
