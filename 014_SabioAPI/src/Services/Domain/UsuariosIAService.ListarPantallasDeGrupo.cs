/*
 * Finds a group by name among the supplied groups, reads the screen codes assigned to it and joins
 * them with the use-case catalog into display rows. When no group or no screen is found it returns
 * a null list with a Spanish message instead.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Npgsql;

using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, Interfaces.IUsuariosIAService
{
    private static async Task<(List<UsuarioPantallaFilaDTO>? Pantallas, string Mensaje)> ListarPantallasDeGrupoAsync(string nombre, List<GruposModel> grupos, SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        List<string> codigos;

        var target = Fold(nombre);
        // An exact match on the folded, trimmed name wins; only when none exists is the first
        // group whose folded name contains the target used.
        var origen = grupos.FirstOrDefault(g => Fold((g.Nombre ?? "").Trim()) == target)
            ?? grupos.FirstOrDefault(g => Fold((g.Nombre ?? "").Trim()).Contains(target));
        if (origen is null)
            return (null, $"No hay un grupo «{nombre}» para copiar. Grupos: {string.Join(", ", grupos.Select(g => (g.Nombre ?? "").Trim()).Take(20))}.");

        codigos = await db.Pergrupo.AsNoTracking()
            .Where(p => (int)p.Grupo == (int)origen.Numero)
            .Select(p => p.Casous)
            .ToListAsync(ct);
        // Codes are trimmed and compared case-insensitively so padded or differently cased codes
        // still match the catalog.
        var set = codigos.Select(c => (c ?? "").Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The whole catalog is loaded, then filtered in memory against the code set.
        var catalogo = await db.Usecase.AsNoTracking()
            .Select(u => new { Codigo = (u.Codigo ?? "").Trim(), u.Label, u.Descri, u.Bloque })
            .ToListAsync(ct);

        var filas = catalogo
            .Where(u => set.Contains(u.Codigo))
            .Select(u => new UsuarioPantallaFilaDTO
            {
                Codigo = u.Codigo,
                Etiqueta = (u.Label ?? u.Descri ?? u.Codigo).Trim(),
                Area = string.IsNullOrWhiteSpace(u.Descri) ? (u.Label ?? "").Trim() : u.Descri.Trim(),
                Bloque = u.Bloque
            })
            .GroupBy(p => p.Codigo, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();

        // A non-empty result returns the rows with a null message.
        return filas.Count == 0
            ? (null, $"El grupo «{origen.Nombre?.Trim()}» no tiene pantallas que se puedan copiar.")
            : (filas, null);
    }
}
