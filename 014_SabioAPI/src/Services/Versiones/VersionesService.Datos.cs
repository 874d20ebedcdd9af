/*
 * Builds, with read-only queries, the lookup data that describes a batch of version records. It
 * gathers the first file name per version, which versions were reverted, which imports carry a
 * final script, and how many price values rose or fell. These are bundled with the Usuarios and
 * Rubros name lookups into one Datos object.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services.Versiones
{
    public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
    {
        private static async Task<Datos> DatosAsync(SabioDbContext.SabioDbContext db, List<VersionesModel> versiones, CancellationToken ct)
        {
            var ids = versiones.Select(v => v.Numero).Distinct().ToList();
            // With no version numbers there is nothing to look up, so an empty Datos is returned
            // without touching the database.
            if (ids.Count == 0)
                return new Datos();

            var archivosLista = await db.Versiones_Arc.AsNoTracking()
                .Where(a => ids.Contains(a.Numver))
                .OrderBy(a => a.Orden)
                .Select(a => new { a.Numver, a.Nombre })
                .ToListAsync(ct);

            // TryAdd keeps only the first name per version, and rows arrive sorted by Orden, so
            // the lowest Orden wins: Orden 1 "a.txt" beats Orden 2 "b.txt".
            var archivos = new Dictionary<int, string>();
            foreach (var r in archivosLista)
                archivos.TryAdd(r.Numver, (r.Nombre ?? "").Trim());

            // Marks a version when some REVIERTE action points back to it through Revierte.
            var revert = await db.Versiones.AsNoTracking()
                .Where(r => r.Revierte != null
                            && ids.Contains(r.Revierte.Value)
                            && r.Accion == "REVIERTE")
                .Select(r => r.Revierte!.Value)
                .Distinct()
                .ToListAsync(ct);

            // PRECIOS versions are excluded, so their Numimp is never checked for a script.
            var imps = versiones
                .Where(v => v.Numimp is > 0 && v.Tipo != "PRECIOS")
                .Select(v => v.Numimp!.Value)
                .Distinct()
                .ToList();
            // The query is skipped when no import numbers remain, and only imports with a
            // non-empty Sqlfin are kept.
            var conScript = imps.Count == 0 ? [] : await db.Importaciones.AsNoTracking()
                .Where(i => imps.Contains(i.Numero) && i.Sqlfin != null && i.Sqlfin != "")
                .Select(i => i.Numero)
                .ToListAsync(ct);

            var dePrecios = versiones
                .Where(v => v.Tipo == "PRECIOS")
                .Select(v => v.Numero)
                .ToList();

            // For each price version, counts detail rows whose Desnum rose or fell against Antnum.
            // Unchanged rows count in neither, so five rows with one unchanged can give Suben 3
            // and Bajan 1.
            var sentidoPrecios = dePrecios.Count == 0
                ? []
                : await db.Versiones_Det.AsNoTracking()
                    .Where(d => dePrecios.Contains(d.Numver)
                                && d.Antnum != null
                                && d.Desnum != null)
                    .GroupBy(d => d.Numver)
                    .Select(g => new
                    {
                        Numver = g.Key,
                        Suben = g.Count(d => d.Desnum > d.Antnum),
                        Bajan = g.Count(d => d.Desnum < d.Antnum),
                    })
                    .ToListAsync(ct);

            var d = new Datos
            {
                EntidadDeTipo = tipo => EntidadVersionableDeTipo(db, tipo),
                Usuarios = await NombresDeUsuariosAsync(versiones.Select(v => v.Usuari), db, ct),
                Rubros = await NombresDeRubrosAsync(versiones.Select(v => v.Rubro), db, ct),
                Archivos = archivos,
                RevertidasEnParte = [.. revert],
                ImportacionesConScript = [.. conScript],
                Sentido = sentidoPrecios.ToDictionary(
                    s => s.Numver, s => (s.Suben, s.Bajan))
            };
            return d;
        }
    }
}
