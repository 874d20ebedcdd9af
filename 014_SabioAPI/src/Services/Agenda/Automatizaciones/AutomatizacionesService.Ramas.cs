/*
 * Ensures that a default branch exists in the Arbol menu tree, and lists every other branch with
 * its full breadcrumb path. AsegurarRamaSitios reuses a matching branch, making it visible again
 * if it was hidden. If none matches, it creates the branch under the preferred root, after that
 * root's existing children. ListarOpcionesRamas reads the whole tree once and builds each path in
 * memory by following Padre links. HormigaN decides which root counts as preferred.
 */
using QuataTia.DTOs.Agenda;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
    {
        public static async Task<string> AsegurarRamaSitios(SabioDbContext.SabioDbContext db)
        {
            var ramas = await db.Arbol.AsNoTracking()
                .Select(a => new { a.Codigo, a.Padre, a.Orden })
                .ToListAsync();

            // The match trims the code and ignores case, and the stored code is returned, so
            // callers get the code as it is actually spelled in the table.
            var existente = ramas.Select(r => (r.Codigo ?? string.Empty).Trim()).FirstOrDefault(c => string.Equals(c, RamaPorDefecto, StringComparison.OrdinalIgnoreCase));
            if (existente != null)
            {
                // Ya existe: se respeta si el usuario la ha movido o renombrado. Solo se
                // “reaparece” si estaba ocultada.
                var fila = await db.Arbol.FirstOrDefaultAsync(a => a.Codigo == existente);
                // Oculta is nullable, so only an explicit true counts as hidden; a null value is
                // left as it is.
                if (fila != null && fila.Oculta == true)
                {
                    fila.Oculta = false;
                    await db.SaveChangesAsync();
                }
                return existente;
            }

            // Roots are ranked by HormigaN. With roots HN_2, HN_7 and MENU, HN_7 wins, because any
            // code without an HN_ number scores 0. If there is no root at all, an exception is
            // thrown and nothing is written.
            var raiz =
                ramas.Where(r => EsRaiz((r.Codigo ?? string.Empty).Trim(), r.Padre))
                     .Select(r => (r.Codigo ?? string.Empty).Trim())
                     .OrderByDescending(c => HormigaN(c))
                     .FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "No hay una raíz en el menú (ARBOL) donde colgar las automatizaciones.");

            // Al final del nivel (orden mayor que los hermanos), para no ponerse «entre medio»
            // de las secciones. Un número entero (2 bytes).
            var siguienteOrden = ramas
                .Where(h => string.Equals((h.Padre ?? string.Empty).Trim(), raiz, StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Orden ?? 0)
                .DefaultIfEmpty((short)0)
                .Max() + AnotarCada;

            // The sum is an int and is capped at short.MaxValue. A level with no children starts
            // from 0 plus AnotarCada.
            db.Arbol.Add(new ArbolModel
            {
                Codigo = RamaPorDefecto,
                Label = EtiquetaRamaPorDefecto,
                Padre = raiz,
                Orden = (short)Math.Min(siguienteOrden, short.MaxValue),
                Oculta = false
            });
            await db.SaveChangesAsync();
            return RamaPorDefecto;
        }

        public async Task<List<AutomatizacionRamaDTO>> ListarOpcionesRamas(string alias)
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var ramas = await db.Arbol
                .AsNoTracking()
                .Select(a => new { a.Codigo, a.Label, a.Padre, a.Oculta })
                .ToListAsync();

            // Codes that differ only in case or surrounding spaces collapse into one entry, and
            // the first row read is kept.
            var porCodigo = ramas.GroupBy(r => (r.Codigo ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            string? Ruta(string? code)
            {
                var pasos = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var cur = (code ?? string.Empty).Trim();
                // The walk stops at an empty parent, at a parent code that is not in the table, or
                // on a repeated code, so a cycle cannot loop forever. For example,
                // Child→Parent→Root yields "Root › Parent › Child".
                while (cur.Length > 0 && porCodigo.TryGetValue(cur, out var fila) && seen.Add(cur))
                {
                    var lab = (fila.Label ?? string.Empty).Trim();
                    // When the label is blank, the code is used instead.
                    pasos.Add(lab.Length > 0 ? lab : fila.Codigo!);
                    cur = (fila.Padre ?? string.Empty).Trim();
                }
                if (pasos.Count == 0) return null;
                pasos.Reverse();
                return string.Join(" › ", pasos);
            }

            // A row with a blank code gets a null path and is dropped, and the default branch is
            // excluded from the list.
            var ordenadas = porCodigo.Values
                .Select(r => new { Codigo = (r.Codigo ?? string.Empty).Trim(), Ruta = Ruta((r.Codigo ?? string.Empty).Trim()) })
                .Where(r => r.Ruta != null && !string.Equals(r.Codigo, RamaPorDefecto, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Ruta, StringComparer.CurrentCultureIgnoreCase);

            return ordenadas.Select(r => new AutomatizacionRamaDTO { Codigo = r.Codigo, Ruta = r.Ruta }).ToList();
        }

        /// <summary>«HN_7» → 7; cualquier otro código → 0.</summary>
        private static int HormigaN(string codigo)
            => codigo.StartsWith("HN_", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(codigo[3..], out var n) ? n : 0;
    }
}
