/*
 * Splits a grouped product back into standalone articles, and in a helper merges attribute names
 * and variants from a mapped store product with the incoming ones. DesagruparAsync resolves the
 * company alias and opens a database context for that alias. It reads the rules, builds the
 * current grouping and takes the codes from the built group or, failing that, from the suggestion
 * for the trimmed head code. It then ensures attributes, saves the rules when they changed,
 * separates the codes and invalidates the article cache. ValoresAsync returns its inputs unchanged
 * at any step where no mapped product, matching SKU or ungrouped article is found.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;
using static Comunes.MyLogger;

namespace SabioAPI.Services.Tiendanube
{
    public sealed partial class TiendanubeCatalogoService : TiendanubeServicioBase, ITiendanubeCatalogoService
    {
        public async Task<TiendanubeResultadoDTO> DesagruparAsync(string cabeza, CancellationToken ct)
        {
            TiendanubeResultadoDTO resultado = new();
            string? alias = Alias(); if (alias is null) return Fallar(resultado, ServiceErrorBase.CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);
            TiendanubeReglasDTO reglas = await Conexiones.LeerReglasAsync(alias, ct);
            Armado armado = await ArmarAsync(alias, db, reglas, mapa.Leer(alias), ct);
            string buscado = cabeza.Trim();
            // eleccion del carril: el grupo armado o, si no, lo propuesto.
            List<string>? todas = armado.GrupoDe.TryGetValue(buscado, out TiendanubeGrupoErp? grupo) ? grupo.Variantes.Select(v => v.Codigo).ToList()
                                  : armado.SugerenciaDe.TryGetValue(buscado, out TiendanubeSugerencia? sugerencia) ? sugerencia.Articulos.Select(v => v.Codigo).ToList() : null;
            // Neither a built group nor a suggestion has that head code, so nothing is separated.
            if (todas is null) return Fallar(resultado, ServiceErrorBase.CreateNotFoundError("Ese producto agrupado ya no existe."));
            try
            {
                (_, bool guardo, string? error) = await TiendanubeVariantes.AsegurarAtributosAsync(db, reglas, [], ct);
                if (guardo) await Conexiones.GuardarReglasAsync(alias, reglas, ct);
                if (error is not null) return Fallar(resultado, ServiceErrorBase.CreateParameterError(error));
                await TiendanubeVariantes.SepararAsync(db, reglas, todas, ct);
            }
            catch (Exception ex) when (ex is Microsoft.EntityFrameworkCore.DbUpdateException or System.Data.Common.DbException)
            {
                // Only update and provider database errors end up here; any other exception
                // reaches the caller.
                logger.Error(ex, "Tiendanube: no se pudo separar el producto de {Codigo} de {Alias}", buscado, alias);
                return Fallar(resultado, ServiceErrorBase.CreateGenericError("No se pudo separar. Probá de nuevo; si sigue, avisá a soporte.", ex));
            }
            // Runs only after a successful separation, so cached article data reflects the split.
            await InvalidarArticulosAsync(alias);
            // Hechos counts the codes taken from the group or suggestion, e.g. a group of three
            // variants reports 3.
            resultado.Hechos = todas.Count;
            resultado.Mensaje = $"Listo: los {todas.Count} artículos quedaron separados. Cada uno va a la tienda como un producto.";
            return resultado;
        }

        private async Task<(List<string> Propiedades, List<TiendanubeVarianteErp> Variantes)> ValoresAsync(string alias, SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, string nombre, List<string> propiedades, List<TiendanubeVarianteErp> variantes, CancellationToken ct)
        {
            // el mismo criterio para nombrar y para buscar.
            string buscado = AtributoEtiquetas.Normalizar(nombre);
            // Takes the first mapped product whose normalized name matches, ignoring case; later
            // matches are ignored.
            TiendanubeProductoMapa? producto = mapa.Leer(alias).Productos.Values.FirstOrDefault(p => string.Equals(AtributoEtiquetas.Normalizar(p.Nombre), buscado, StringComparison.OrdinalIgnoreCase));
            if (producto is null) return (propiedades, variantes);
            HashSet<string> vienen = variantes.Select(v => v.Codigo.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Keeps only mapped SKUs that also arrive among the incoming codes; OfType drops null
            // keys.
            List<string> skus = producto.Variantes.Select(v => TiendanubeMapa.Clave(v.Sku)).OfType<string>().Where(vienen.Contains).Distinct().ToList();
            if (skus.Count == 0) return (propiedades, variantes);
            // cada variante cae en un solo grupo del armado: una sola entrada por codigo.
            Dictionary<string, TiendanubeGrupoErp> grupos = await TiendanubeVariantes.GruposAsync(db, reglas, null, false, ct);
            Dictionary<string, TiendanubeGrupoErp> armados = GrupoDe(grupos);
            // The query compares each article code upper-cased against the SKU keys.
            List<string> codigos = await db.Articulos.AsNoTracking().Where(a => skus.Contains(a.Codigo.ToUpper())).Select(a => a.Codigo).ToListAsync(ct);
            // Codes already in some built group are excluded; each remaining trimmed code maps to
            // itself for case-insensitive lookups.
            Dictionary<string, string> vendiendo = codigos.Select(c => c.Trim()).Where(c => !armados.ContainsKey(c)).ToDictionary(c => c, c => c, StringComparer.OrdinalIgnoreCase);
            if (vendiendo.Count == 0) return (propiedades, variantes);
            // Mapped attributes come first, then incoming properties not among them, e.g. cleaned
            // mapped [Color] with incoming [color, Talle] gives [Color, Talle].
            List<string> todas = producto.Atributos.Select(TiendanubeVariantes.Limpio).Concat(propiedades.Where(p => !producto.Atributos.Select(TiendanubeVariantes.Limpio).Contains(p, StringComparer.OrdinalIgnoreCase))).ToList();
            // Incoming variants in a built group take that group's spelling of the code but keep
            // their own values; DistinctBy keeps the first entry per code, so incoming variants
            // win over the appended mapped ones.
            List<TiendanubeVarianteErp> juntas = variantes.Select(v => armados.TryGetValue(v.Codigo, out TiendanubeGrupoErp? mio) ? new TiendanubeVarianteErp(mio.Variantes.First(x => string.Equals(x.Codigo, v.Codigo.Trim(), StringComparison.OrdinalIgnoreCase)).Codigo, v.Valores) : v)
                .Concat(producto.Variantes.Where(v => vendiendo.ContainsKey(v.Sku.Trim())).Select(v => new TiendanubeVarianteErp(v.Sku.Trim(), v.Valores)))
                .DistinctBy(v => v.Codigo, StringComparer.OrdinalIgnoreCase).ToList();
            return (todas, juntas);
        }
    }
}
