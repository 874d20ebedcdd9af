/*
 * Inserts default attribute values for newly created articles: every attribute with a non-empty
 * Valdef is added to an article when it is flagged for all articles (Articu) or linked to the
 * article's subrubro, product type or the subrubro's rubro. The link tables are read once for the
 * whole batch, and the resulting rows are only added to the context, not saved.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        private static async Task PersistirAtributosAlAltaAsync(List<ArticulosModel> nuevos, SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // An empty batch skips every query.
            if (nuevos.Count == 0) return;

            var atributosDefault = await db.Atributos
                .AsNoTracking()
                .Where(a => a.Valdef != null && a.Valdef != "")
                .Select(a => new { a.Numero, a.Valdef, a.Articu })
                .ToListAsync(ct);

            // With no defaults there is nothing to insert, so the link tables are never queried.
            if (atributosDefault.Count == 0) return;

            var ids = atributosDefault.Select(a => a.Numero).ToList();
            var subrubros = nuevos.Select(a => a.Subrub).Distinct().ToList();
            var tipos = nuevos.Select(a => a.Tippro).Distinct().ToList();

            // Subrubros missing from this table are absent from the dictionary, so their articles
            // get no rubro-linked attributes.
            var subrubroARubro = await db.Subrubros_Art
                .AsNoTracking()
                .Where(s => subrubros.Contains(s.Numero))
                .ToDictionaryAsync(s => s.Numero, s => s.Rubro, ct);

            var rubros = subrubroARubro.Values.Distinct().ToList();

            var xRubros = await db.Atributos_X_Rubro
                .AsNoTracking()
                .Where(x => rubros.Contains(x.Rubro) && ids.Contains(x.Atributo))
                .ToListAsync(ct);
            // A lookup returns an empty sequence for a missing key, so indexing mapRubro, mapSub
            // and mapTipo below never throws.
            var mapRubro = xRubros.ToLookup(x => x.Rubro, x => x.Atributo);

            var xSubrubros = await db.Atributos_X_Subrubro
                .AsNoTracking()
                .Where(x => subrubros.Contains((short)x.Subrubro) && ids.Contains(x.Atributo))
                .ToListAsync(ct);
            var mapSub = xSubrubros.ToLookup(x => x.Subrubro, x => x.Atributo);

            var xTipos = await db.Atributos_X_Tipo_Producto
                .AsNoTracking()
                .Where(x => tipos.Contains(x.Tippro) && ids.Contains(x.Atributo))
                .ToListAsync(ct);
            var mapTipo = xTipos.ToLookup(x => x.Tippro, x => x.Atributo);

            var aplicaArt = atributosDefault
                .Where(a => a.Articu.GetValueOrDefault())
                .Select(a => a.Numero)
                .ToList();

            // Every atributoId below is either taken from atributosDefault or filtered by ids, so
            // this indexing always finds a key.
            var valDefPorAtributo = atributosDefault.ToDictionary(a => a.Numero, a => a.Valdef);

            foreach (var nuevo in nuevos)
            {
                var atributosAplicables = aplicaArt
                    .Concat(mapSub[nuevo.Subrub])
                    .Concat(mapTipo[nuevo.Tippro]);

                if (subrubroARubro.TryGetValue(nuevo.Subrub, out var rubro))
                    atributosAplicables = atributosAplicables.Concat(mapRubro[rubro]);

                // Distinct keeps one row per attribute: if attribute 5 is linked to both the
                // subrubro and the type, the sequence 5, 7, 5 inserts only 5 and 7.
                foreach (var atributoId in atributosAplicables.Distinct())
                {
                    db.Atributos_Articulos.Add(new Atributos_ArticulosModel
                    {
                        Codart   = nuevo.Codigo,
                        Atributo = atributoId,
                        Valor    = valDefPorAtributo[atributoId],
                        Opcion   = 0
                    });
                }
            }
        }
    }
}
