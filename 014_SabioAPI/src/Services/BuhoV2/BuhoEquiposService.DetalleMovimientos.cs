/*
 * For each movement whose log carries a Pknume, builds a summary of its article detail lines: line
 * count, total absolute quantity, a location code, and a code taken from a counterpart document.
 * Counterpart numbers come from Ctrcom applied to the log's Observ text. Lines for both kinds of
 * document are loaded in batched queries, then their location numbers are resolved to codes in one
 * query.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2
{
    public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
    {
        private static async Task<Dictionary<int, (int Bultos, decimal Unidades, string Ubicacion, string Usuario)>> DetalleMovimientosAsync(SabioDbContext.SabioDbContext db, List<Movimiento> movimientos)
        {
            var resultado = new Dictionary<int, (int Bultos, decimal Unidades, string Ubicacion, string Usuario)>();
            // Movements without a Pknume are dropped here and never get an entry in the result.
            var pknumes = movimientos.Where(m => m.Log.Pknume.HasValue).Select(m => m.Log.Pknume!.Value).ToList();
            var locusPorPknume = movimientos
                .Select(m =>
                {
                    var numero = m.Log.Pknume;
                    var locus = Ctrcom(m.Log.Observ);
                    return new { numero, locus };
                })
                .Where(x => x.numero.HasValue && x.locus.HasValue)
                .GroupBy(x => x.numero!.Value)
                .ToDictionary(g => g.Key, g => g.First().locus!.Value);
            var movIds = pknumes.Concat(locusPorPknume.Values).Distinct().ToList();
            // Returns an empty dictionary without querying when no ids were found.
            if (movIds.Count == 0) return resultado;
            var lineasLas = new List<(int Nroint, decimal Cantid, int Locus)>();
            // Batching caps each Contains list at 400 ids, so 950 ids run as queries of 400, 400
            // and 150.
            foreach (var batch in movIds.Chunk(400))
            {
                var ids = batch.ToList();
                var porBatch = await db.Det_Mov_Articulos
                    .AsNoTracking()
                    .Where(x => ids.Contains(x.Nroint))
                    .Select(x => new
                    {
                        x.Nroint,
                        Cantid = x.Cantid ?? 0m,
                        x.Ubicar
                    })
                    .ToListAsync();
                lineasLas.AddRange(porBatch.Select(x => (x.Nroint, x.Cantid, x.Ubicar)));
            }
            var ubicaciones = lineasLas.Select(l => l.Locus).Distinct().ToList();
            var ubicMap = await db.Ubicaciones_Art
                .AsNoTracking()
                .Where(u => ubicaciones.Contains(u.Numero))
                .Select(u => new { u.Numero, u.Codigo, u.Nombre })
                .ToListAsync();
            // Uses Codigo, then Nombre, then an empty string, which the later non-empty filters
            // skip.
            var codigos = ubicMap.ToDictionary(u => u.Numero, u => (u.Codigo ?? u.Nombre ?? string.Empty).Trim());
            foreach (var nroint in pknumes.Distinct())
            {
                var lineasDoc = lineasLas.Where(l => l.Nroint == nroint).ToList();
                // Uses the first line whose location resolves to a non-empty code, or null if none
                // does.
                var ubic = lineasDoc.Select(l => codigos.TryGetValue(l.Locus, out var c) ? c.Trim() : null).FirstOrDefault(p => !string.IsNullOrEmpty(p));
                var contra = locusPorPknume.TryGetValue(nroint, out var ct) ? ct : (int?)null;
                string? user = null;
                if (contra.HasValue)
                {
                    var lineasContra = lineasLas.Where(l => l.Nroint == contra.Value).ToList();
                    // Fills the Usuario slot with the counterpart's first location code, or leaves
                    // it null.
                    user = lineasContra.Select(l => codigos.TryGetValue(l.Locus, out var c) ? c.Trim() : null).FirstOrDefault(p => !string.IsNullOrEmpty(p));
                }
                // Quantities are summed as absolute values, so lines of -3 and 2 give 2 bultos and
                // 5 units.
                resultado[nroint] = (lineasDoc.Count, lineasDoc.Sum(l => Math.Abs(l.Cantid)), ubic, user);
            }
            return resultado;
        }
    }
}
