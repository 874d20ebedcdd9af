/*
 * Reads the whole article table and its lookup tables (subrubros, rubros, modelos, marcas) without
 * change tracking. It then turns each article into an ArticuloLite carrying its resolved subrubro,
 * rubro, modelo and marca names. The lookups are built in memory first, so no article needs its
 * own query. Each ArticuloLite is passed to Indexar three times, keyed by Codabr, Codigo and
 * Codbar.
 */
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    private static async Task<Catalogo> CargarCatalogoCompletoAsync(
        SabioDbContext.SabioDbContext db, CancellationToken cancellationToken)
    {
        // The queries are awaited one after another because a single DbContext does not allow
        // concurrent operations.
        var todos = await db.Articulos.AsNoTracking()
            .Select(a => new {
                a.Codigo, a.Codabr, a.Codbar, a.Descri,
                a.Cosrep, a.Prelis, a.Bonifi, a.Poruti,
                a.Subrub, a.Modelo
            })
            .ToListAsync(cancellationToken);

        var subrubros = await db.Subrubros_Art.AsNoTracking()
            .Select(s => new { s.Numero, s.Rubro, s.Nombre })
            .ToListAsync(cancellationToken);

        var rubrosArt = await db.Rubros_Art.AsNoTracking()
            .Select(r => new { r.Numero, r.Nombre })
            .ToListAsync(cancellationToken);

        var marcas = await db.Modelo.AsNoTracking()
            .Select(m => new { m.Numero, m.Nombre, Marca = m.Marca ?? 0 })
            .ToListAsync(cancellationToken);

        var marcasN  = await db.Marca.AsNoTracking()
            .Select(m => new { m.Numero, m.Nombre })
            .ToListAsync(cancellationToken);

        // subrub (short inside articles) → rubro numero
        var subToRub = new Dictionary<short, short>();
        var subNames = new Dictionary<short, string>();
        // When several subrubros share a Numero, the first one returned supplies both the rubro
        // and the name.
        foreach (var s in subrubros)
            if (!subToRub.ContainsKey(s.Numero)) { subToRub[s.Numero] = s.Rubro; subNames[s.Numero] = (s.Nombre ?? "").Trim(); }

        var marcaName = new Dictionary<int, string>();
        foreach (var m in marcasN)
            if (!marcaName.ContainsKey(m.Numero)) marcaName[m.Numero] = (m.Nombre ?? "").Trim();

        var modeloInfo = new Dictionary<int, (string name, string marcaName, int marcaId)>();
        foreach (var m in marcas)
            if (!modeloInfo.ContainsKey(m.Numero))
            {
                // A modelo whose marca is not in Marca gets an empty marca name but keeps its
                // marca id, and a null Marca column has already become 0.
                marcaName.TryGetValue(m.Marca, out var mn);
                modeloInfo[m.Numero] = ((m.Nombre ?? "").Trim(), mn ?? "", m.Marca);
            }

        // Unlike the other lookups, ToDictionary throws on a duplicate rubro Numero.
        var rubroName = rubrosArt.ToDictionary(r => r.Numero, r => (r.Nombre ?? "").Trim());

        var catalogo = new Catalogo
        {
            Rubros = rubrosArt.Select(r => (r.Numero, r.Nombre ?? "")).ToList()
        };

        foreach (var a in todos)
        {
            short? rubroId = subToRub.TryGetValue(a.Subrub, out var r) ? r : null;
            subNames.TryGetValue(a.Subrub, out var subrubName);
            string? rubroNombre = rubroId.HasValue ? rubroName.GetValueOrDefault(rubroId.Value) : null;
            // If the article's Modelo is not found, mi stays the default tuple: null names and
            // marca id 0.
            modeloInfo.TryGetValue(a.Modelo, out var mi);
            var lite = new ArticuloLite(a.Codigo, a.Codabr, a.Codbar, a.Descri,
                a.Cosrep, a.Prelis, a.Bonifi, a.Poruti, a.Subrub, rubroId, rubroNombre,
                subrubName, mi.marcaName, mi.name, mi.marcaId, a.Modelo);

            Indexar(catalogo.Codabr, a.Codabr, lite);
            Indexar(catalogo.Codigo, a.Codigo, lite);
            Indexar(catalogo.Codbar, a.Codbar, lite);
        }
        return catalogo;
    }
}
