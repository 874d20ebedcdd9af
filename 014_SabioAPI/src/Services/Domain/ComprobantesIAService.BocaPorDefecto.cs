using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Lógica de dominio para datos internos del flujo de comprobantes.
/// </summary>
public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    /// <summary>
    /// Busca la boca por defecto:
    ///  1) registro de Comproxtal que tenga Talonarios con Boca>0 y Compro en los códigos solicitados,
    ///     agrupado por Boca y con más uso (Cuantos) gana;
    ///  2) si no hay, el primer Depositos.Boca mayor que cero ordenado por Numero;
    ///  3) si tampoco, la boca de Talonarios con Boca>0 de más uso;
    ///  4) si no aparece nada, la boca 1.
    /// </summary>
    public static async Task<short> BocaPorDefectoAsync(SabioDbContext.SabioDbContext db, IReadOnlyCollection<string> codigos, CancellationToken ct) {
        // Each joined Comproxtal row counts once, so a receipt book linked to several requested
        // codes adds to its Boca's count each time. An empty code list matches nothing and falls
        // through.
        var porComproxtal = await db.Comproxtal.AsNoTracking()
            .Join(db.Talonarios.AsNoTracking(), x => x.Talona, t => t.Numero, (x, t) => new { x, t })
            .Where(h => h.t.Boca > 0 && codigos.Contains(h.x.Compro))
            .GroupBy(h => h.t.Boca, h => h.t)
            .Select(g => new {
                Boca = g.Key,
                Cuantos = g.Count()
            })
            .ToListAsync(ct).ConfigureAwait(false);
        if (porComproxtal.Count > 0) {
            // Ties on count go to the lowest Boca, so the same data always gives the same default.
            return porComproxtal.OrderByDescending(x => x.Cuantos).ThenBy(x => x.Boca).First().Boca;
        }

        // Ordering by Numero makes the lowest-numbered warehouse with a usable Boca win.
        List<short?> bocas = await db.Depositos.AsNoTracking().OrderBy(d => d.Numero)
            .Select(d => d.Boca).ToListAsync(ct).ConfigureAwait(false);
        foreach (short? boca in bocas) {
            // Null and non-positive values are skipped rather than failing.
            if (boca is short bocaDeposito && bocaDeposito > 0) {
                return bocaDeposito;
            }
        }

        var todos = await db.Talonarios.AsNoTracking().Where(t => t.Boca > 0)
            .GroupBy(t => t.Boca).Select(g => new { Boca = g.Key, Cuantos = g.Count() }).ToListAsync(ct).ConfigureAwait(false);
        if (todos.Count > 0) {
            return todos.OrderByDescending(x => x.Cuantos).ThenBy(x => x.Boca).First().Boca;
        }
        // Reached only when no source yields a positive Boca.
        return 1;
    }
}
