/*
 * Turns a user's enabled use-case codes from Perusuarios into display strings by matching them
 * against Usecase rows. Each matched row gives its trimmed label, or its description when the
 * label is blank, if EtiquetaMenuUtil accepts it, and otherwise its trimmed code. The results are
 * deduplicated and sorted case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    // Casos de uso del usuario habilitado con ese código, expresados con su rótulo de menú (o con el código si el rótulo no sirve).
    private static async Task<List<string>> ObtenerCasosUsoUsuarioAsync(
        short numero, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        List<string> casos = await db.Perusuarios.AsNoTracking()
            .Where(p => p.Usuari == numero && p.Habili)
            .Select(p => p.Casous)
            .ToListAsync(ct);
        // A user with no enabled rows skips the second query entirely.
        if (casos.Count == 0)
        {
            return new List<string>();
        }

        // Blank codes are dropped and the rest trimmed, so "ABC" and " abc " collapse into one set
        // entry.
        HashSet<string> set = casos
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var casosUso = await db.Usecase.AsNoTracking()
            .Where(u => u.Codigo != null && set.Contains(u.Codigo))
            .Select(u => new { u.Codigo, u.Label, u.Descri })
            .ToListAsync(ct);

        return casosUso
            .Select(u =>
            {
                string q = string.IsNullOrWhiteSpace(u.Label) ? (u.Descri ?? "").Trim() : u.Label.Trim();
                if (EtiquetaMenuUtil(q))
                {
                    return q;
                }
                // A null or blank code yields an empty string, which the length filter below
                // removes.
                return (u.Codigo ?? "").Trim();
            })
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
