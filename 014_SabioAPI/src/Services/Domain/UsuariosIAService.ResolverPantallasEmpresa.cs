/*
 * Turns a list of free-text hints into screen rows for a company by loading the Usecase screens
 * and the Arbol folder tree once per call and matching every hint in memory against that snapshot.
 * Each hint walks a cascade and stops at the first stage that yields something. Every hit funnels
 * through the local Agregar, which sends block screens to the reserved list and keeps other
 * screens once per code. Hints that resolve to nothing are reported with up to five label-based
 * suggestions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService {
    /// <summary>
    /// Resuelve las pistas en pantallas OTORGABLES de la base, de más directa a menos: capacidad explícita, código exacto (también el de una pantalla oculta en el menú), texto emparejado contra el nombre, la descripción y la carpeta, y por último, palabra a palabra, devolviendo las pantallas cuyo nombre, descripción, carpeta o código contiene todas. Las pantallas de bloque no se otorgan: se reportan aparte. Sin coincidencia, las pantallas similares que la base sí tiene.
    /// </summary>
    private async Task<(List<UsuarioPantallaFilaDTO> resueltas, List<string> noEncontradas, List<string> reservadas)> ResolverPantallasEmpresaAsync(
        SabioDbContext.SabioDbContext db, IReadOnlyList<string> pistas, CancellationToken ct) {
        // All screens are read once, untracked, and every later comparison runs client-side over
        // this list.
        var todas = await db.Usecase.AsNoTracking().Select(u => new {
            u.Codigo, u.Label, u.Descri, u.Rama, u.Nodo,
            u.Esnodo, u.Bloque, u.Oculta
        }).ToListAsync(ct);
        // Hidden screens are left out of the text stages but stay in `todas`, so an exact code can
        // still reach them.
        var otorgables = todas.Where(u => !(u.Oculta ?? false) && EsPantallaOtorgable(u.Codigo, u.Bloque)).ToList();
        // Folder codes are trimmed and keyed case-insensitively, and blank codes are dropped; two
        // codes equal after trimming and case folding make ToDictionary throw.
        var arboles = (await db.Arbol.AsNoTracking()
                .Select(a => new { a.Codigo, a.Label, a.Padre }).ToListAsync(ct))
                .Where(a => !string.IsNullOrWhiteSpace(a.Codigo))
                .ToDictionary(a => a.Codigo!.Trim(), a => a, StringComparer.OrdinalIgnoreCase);
        // Null texts become empty strings and every field is trimmed, so the matching below never
        // meets null; rows whose code trims to empty are discarded.
        var carpetas = otorgables
            .Select(u => new {
                Codigo = u.Codigo.Trim(), Label = (u.Label ?? "").Trim(), Descri = (u.Descri ?? "").Trim(),
                Rama = (u.Rama ?? "").Trim(), Carpeta = CarpetaDe(u.Rama), Esnodo = u.Esnodo ?? false, Bloque = u.Bloque ?? false
            })
            .Where(c => c.Codigo.Length > 0).ToList();
        // Keyed case-insensitively: a screen hit by several hints or stages keeps the via of its
        // first hit.
        var ok = new Dictionary<string, UsuarioPantallaFilaDTO>(StringComparer.OrdinalIgnoreCase);
        var reservadas = new List<string>();
        var noEncontradas = new List<string>();
        foreach (var pista in pistas) {
            // Capability hints bypass the screen search entirely; the description falls back to
            // the capability code, and the folder is left empty.
            if (CapacidadIAExplicita(pista) is { } cap) {
                var desc = RalbeTiaCapabilityCodes.Capacidades
                    .Select(RalbeTiaCapabilityCodes.Resolver)
                    .FirstOrDefault(c => c is not null && string.Equals(c.Codigo, cap, StringComparison.OrdinalIgnoreCase));
                Agregar(cap, desc?.Descripcion ?? cap, "", $"capacidad «{pista}»");
                continue;
            }
            var exacta = carpetas.FirstOrDefault(c => c.Codigo.Equals(pista.Trim(), StringComparison.OrdinalIgnoreCase));
            if (exacta is not null) { Agregar(exacta.Codigo, exacta.Label, exacta.Carpeta, $"código «{pista}»", exacta.Bloque); continue; }
            // Reached only when no visible screen has that exact code.
            var oculta = todas.FirstOrDefault(u => (u.Codigo ?? "").Trim().Equals(pista.Trim(), StringComparison.OrdinalIgnoreCase)
                                                    && u.Oculta == true && EsPantallaOtorgable(u.Codigo, u.Bloque));
            if (oculta is not null) {
                var codigoOculta = (oculta.Codigo ?? "").Trim();
                var nombreOculta = string.IsNullOrWhiteSpace(oculta.Label) ? (oculta.Descri ?? "").Trim() : oculta.Label.Trim();
                Agregar(codigoOculta, nombreOculta, CarpetaDe(oculta.Rama), $"código «{pista}» (oculta en el menú)", oculta.Bloque == true);
                continue;
            }
            var pistaFold = Fold(pista);
            // Folded hints shorter than three characters are reported without suggestions.
            if (pistaFold.Length < 3) { noEncontradas.Add(pista); continue; }
            var stemsPista = StemsDePista(pistaFold);
            var encontradas = 0;
            foreach (var c in carpetas) {
                // A single hint can add many screens, since each one whose folded label,
                // description or folder contains any stem is taken.
                var matchLabel = stemsPista.Any(st => Fold(c.Label).Contains(st));
                var matchDescri = stemsPista.Any(st => Fold(c.Descri).Contains(st));
                var matchCarpeta = stemsPista.Any(st => Fold(c.Carpeta).Contains(st));
                if (matchLabel || matchDescri || matchCarpeta) {
                    encontradas++;
                    // "carpeta" is chosen whenever the folder matched and the description did not,
                    // even if the label matched too.
                    var via = matchCarpeta && !matchDescri ? "carpeta" : "nombre";
                    Agregar(c.Codigo, c.Label, c.Carpeta, $"{via} «{pista}»", c.Bloque);
                    // A node screen also brings in the non-node screens whose trimmed Rama equals
                    // its code, compared case-sensitively.
                    if (c.Esnodo) foreach (var acc in carpetas.Where(a => a.Esnodo == false && a.Rama == c.Codigo))
                        Agregar(acc.Codigo, acc.Label, acc.Carpeta, $"acción de {c.Label}", acc.Bloque);
                }
            }
            if (encontradas == 0) {
                // This second pass needs at least two substantial words, and each of them must
                // have a stem somewhere in the combined label, description, folder and code.
                var palabrasPista = pistaFold.Split(new[] { ' ', ',', '/', '-' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length >= 3 && !TokensVacios.Contains(w) && !w.StartsWith("pantalla", StringComparison.Ordinal)).ToList();
                if (palabrasPista.Count >= 2) {
                    foreach (var c in carpetas) {
                        var texto = Fold(c.Label) + " " + Fold(c.Descri) + " " + Fold(c.Carpeta) + " " + Fold(c.Codigo);
                        if (palabrasPista.All(w => StemsDePista(w).Any(s => texto.Contains(s)))) {
                            encontradas++;
                            Agregar(c.Codigo, c.Label, c.Carpeta, $"nombre y carpeta «{pista}»", c.Bloque);
                        }
                    }
                }
            }
            // This split also breaks on parentheses and keeps words starting with "pantalla". Each
            // non-block screen scores one point per word with a stem in its label. Ties go to the
            // shorter label. For example, with the words "alta" and "cliente", a screen matching
            // both scores 2 and outranks one that matches only one word.
            if (encontradas == 0) {
                // palabras sustanciales de la pista (descarta ruido tipo "pantalla")
                var palabrasPista = pistaFold.Split(new[] { ' ', ',', '/', '-', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length >= 3 && !TokensVacios.Contains(w)).ToList();
                var ranking = carpetas.Where(c => !c.Bloque)
                    .Select(c => (c, score: palabrasPista.Count(w => StemsDePista(w).Any(s => Fold(c.Label).Contains(s)))))
                    .Where(x => x.score > 0)
                    .OrderByDescending(x => x.score).ThenBy(x => x.c.Label.Length)
                    .Take(5)
                    .Select(x => $"{x.c.Label} [{x.c.Codigo}]" + (x.c.Carpeta.Length > 0 ? $" ({x.c.Carpeta})" : ""))
                    .ToList();
                noEncontradas.Add(ranking.Count == 0
                    ? $"{pista} (esta empresa no tiene una pantalla así)"
                    : $"{pista} (las más parecidas: {string.Join(", ", ranking)}; pasá el código de la que va)");
            }
        }
        // Uses the folder's label, falling back to its code; a blank or unknown Rama gives "".
        string CarpetaDe(string? rama) => !string.IsNullOrWhiteSpace(rama) && arboles.TryGetValue(rama.Trim(), out var arbol) ? (arbol.Label ?? arbol.Codigo ?? "").Trim() : "";
        void Agregar(string codigo, string label, string carpeta, string via, bool bloque = false) {
            // Block screens are checked first, so they never enter `ok`; their display name is
            // added to the reserved list only once.
            if (bloque) { if (!reservadas.Contains(RalbeTiaContext.NombrePantalla(codigo, label))) reservadas.Add(RalbeTiaContext.NombrePantalla(codigo, label)); return; }
            if (ok.ContainsKey(codigo)) return;
            ok[codigo] = new UsuarioPantallaFilaDTO { Codigo = codigo, Label = label, Carpeta = carpeta, Coincidencia = via };
        }
        // Rows are ordered by folder, then label, with the default string comparer.
        return (ok.Values.OrderBy(p => p.Carpeta).ThenBy(p => p.Label).ToList(), noEncontradas, reservadas);
    }
}
