/*
 * Finds the prefix shared by the articles of one subrubro by reading their Codigo and non-null
 * Codabr pairs and passing them to PrefijoDe.
 */
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    private static async Task<string?> PrefijoDeAsync(short subrubro, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var pares = await db.Articulos.AsNoTracking()
                      .Where(a => a.Subrub == subrubro && a.Codabr != null)
                      .Select(a => new { a.Codigo, a.Codabr })
                      .Take(2000).ToListAsync(ct);
        return PrefijoDe(pares.Select(a => (a.Codigo, a.Codabr)));
    }
}
