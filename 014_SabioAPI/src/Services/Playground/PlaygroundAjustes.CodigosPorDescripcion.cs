/*
 * Resolves each requested text to a code from the Comprobantes table of the database picked by
 * alias. A text matches a code first, then an exact normalized description, then a description
 * containing it. No match or several matches throws.
 */
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundAjustes
{
    public async Task<List<string>> CodigosPorDescripcionAsync(IEnumerable<string> pedidos, string @alias,
        CancellationToken ct)
    {
        // Null or blank entries are dropped, so an empty request returns an empty list without
        // opening a context.
        var p = pedidos.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0).ToList();
        if (p.Count == 0) return [];
        await using var db = dbFactory.CreateDbContext(@alias);
        // The whole catalog is loaded once and matched in memory.
        var filas = await db.Comprobantes.AsNoTracking().Select(x => new { x.Codigo, x.Descri }).ToListAsync(ct);
        var cat = filas.Select(x => (k: x.Codigo.Trim().ToUpperInvariant(), d: Normal(x.Descri ?? ""))).ToList();
        var r = new List<string>();
        foreach (var dice in p)
        {
            // A case-insensitive code match wins, e.g. "fa" returns "FA".
            if (cat.Any(t => t.k == dice.ToUpperInvariant())) { r.Add(dice.ToUpperInvariant()); continue; }
            var buscado = Normal(dice);
            var iguales = cat.Where(t => t.d == buscado).ToList();
            // Substring search runs only when no description matches exactly, so an exact match
            // settles ambiguity.
            var m = iguales.Count > 0 ? iguales : cat.Where(t => t.d.Contains(buscado, StringComparison.Ordinal)).ToList();
            // Results keep input order and duplicates.
            if (m.Count == 1) r.Add(m[0].k);
            else if (m.Count == 0) throw new InvalidOperationException(
                $"La demo no tiene un comprobante «{dice}». Si hace falta, `copiar_comprobante` de uno parecido.");
            else throw new InvalidOperationException(
                $"«{dice}» puede ser {string.Join(", ", m.Take(8).Select(x => x.k))}: pasá el código.");
        }
        return r;
    }
}
