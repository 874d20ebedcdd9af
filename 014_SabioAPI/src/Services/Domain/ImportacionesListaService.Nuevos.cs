/*
 * Works out how price-list rows that match no catalogue article become new articles, and gathers
 * the rows and groups that will be created. SugerirPorFamilia looks at catalogue articles that
 * share a row's family and, when one subrubro clearly dominates, moves the row there with a code
 * built from that subrubro's prefix. The prefix comes from comparing full codes with their short
 * codes, either in the in-memory catalogue or in a sample read from the database.
 * CompletarNuevosAsync then settles each row's final code, subrubro, template article and default
 * properties, using the most frequent values found in existing articles. NuevosACrear pairs the
 * finished rows with their groups, and VersionDeAltas and TituloAltas describe the resulting
 * batch.
 */
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Serilog;
using System.Globalization;
using System.Text.Json;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        private static void SugerirPorFamilia(
            ListaPreciosPropuestaDTO dto, Catalogo catalogo)
        {
            // Index from family key to the catalogue articles under it. Each article may be filed
            // under up to two families, one taken from its short code and one from its bar code.
            var familias = new Dictionary<string, List<ArticuloLite>>(StringComparer.Ordinal);
            // The same article can sit under several keys of catalogue.Codigo, so DistinctBy keeps
            // one copy per Codigo. Without it, an article would be counted more than once in the
            // majority test below.
            var arts = catalogo.Codigo.Values.SelectMany(v => v)
                .DistinctBy(a => a.Codigo);
            foreach (var a in arts)
            {
                if (!catalogo.Entra(a, dto.RubroNumero)) continue;
                // Distinct stops an article from being added twice to one family when both codes
                // give the same family. OfType drops the nulls that Familia returns.
                foreach (var f in new[] { Familia(a.Codabr), Familia(a.Codbar) }
                              .OfType<string>().Distinct())
                {
                    if (!familias.TryGetValue(f, out var lista)) familias[f] = lista = new();
                    lista.Add(a);
                }
            }
            // Keyed by line name, ignoring case; two groups with the same name in any case make
            // ToDictionary throw.
            var grupos = dto.Grupos.ToDictionary(g => g.Linea, StringComparer.OrdinalIgnoreCase);
            // Caches one prefix per subrubro, so rows that point to the same subrubro scan the
            // catalogue only once.
            var prefijos = new Dictionary<short, string>();
            foreach (var fila in dto.Filas.Where(f => f.Estado == "no_esta"
                                        && f.Problema is null))
            {
                var familia = Familia(fila.CodigoProveedor);
                if (familia is null || !familias.TryGetValue(familia, out var lados)) continue;
                // lados is never empty, because a family entry is created only when an article is
                // added to it. The group with the most articles wins; on a tie, the one met first
                // is kept.
                var subrubro = lados.GroupBy(a => a.Subrub)
                                    .OrderByDescending(g => g.Count()).First();
                // Needs at least 70% of the family in one subrubro. With 10 articles, 7 in the top
                // subrubro gives 70 < 70, which is false, so the row goes on; 6 gives 60 < 70 and
                // the row is skipped.
                if (subrubro.Count() * 10 < lados.Count * 7) continue;
                if (!grupos.TryGetValue(GrupoDe(fila.Linea), out var grupo)) continue;
                // Nothing to suggest when the row's group already points to the dominant subrubro.
                if (grupo.SubrubroNumero == subrubro.Key) continue;
                if (!prefijos.TryGetValue(subrubro.Key, out var prefijo))
                    prefijos[subrubro.Key] = prefijo = PrefijoDe(catalogo, subrubro.Key);
                // The first article of the winning subrubro supplies the subrubro name and the
                // reference code quoted in the description.
                var arte = subrubro.First();
                fila.SubrubroAlta = subrubro.Key;
                fila.Subrubro = (arte.SubrubroNombre
                    ?? subrubro.Key.ToString(CultureInfo.InvariantCulture)).Trim();
                // When no prefix qualifies, PrefijoDe returns an empty string, so the new code is
                // just the supplier code in upper case.
                fila.CodigoNuevo = (prefijo + fila.CodigoProveedor.Trim()).ToUpperInvariant();
                fila.Descripcion = "No está; va con " + (arte.Codabr ?? arte.Codigo).Trim()
                    + ", de su misma familia";
            }
        }

        /// <summary>
        /// Picks the article whose short code, or full code when the short code is null, shares the
        /// longest leading run with the given code, comparing both trimmed and upper-cased. arts
        /// must not be empty, since First throws.
        /// </summary>
        private static ArticuloLite Parecido(
            IEnumerable<ArticuloLite> arts, string codigo)
        {
            var buscado = codigo.Trim().ToUpperInvariant();
            return arts.OrderByDescending(a => LargoPrefijoComun(
                    (a.Codabr ?? a.Codigo).Trim().ToUpperInvariant(), buscado))
                .First();
        }

        private static string PrefijoDe(
            Catalogo catalogo, short subrubro) =>
            PrefijoDe(catalogo.Codigo.Values.SelectMany(v => v)
                .Where(a => a.Subrub == subrubro)
                .DistinctBy(a => a.Codigo).Select(a => (a.Codigo, a.Codabr)));

        /// <summary>
        /// Samples at most the 300 most recently added articles of the subrubro that have both a
        /// code and a short code, then applies the same prefix rule as the catalogue overload.
        /// </summary>
        private static async Task<string> PrefijoDeAsync(
            SabioDbContext.SabioDbContext db, short subrubro,
            CancellationToken ct)
        {
            var muestra = await db.Articulos.AsNoTracking()
                .Where(a => a.Subrub == subrubro && a.Codigo != null && a.Codabr != null)
                .OrderByDescending(a => a.Fecalt)
                .Take(300).Select(a => new { a.Codigo, a.Codabr })
                .ToListAsync(ct);
            return PrefijoDe(muestra.Select(a => (a.Codigo!, a.Codabr!)));
        }

        /// <summary>
        /// Treats each full code as a prefix followed by the short code. "ABC123" with short code
        /// "123" gives prefix "ABC". A pair counts only when the full code is longer than the short
        /// code and ends with it, ignoring case.
        /// </summary>
        private static string PrefijoDe(IEnumerable<(string Codigo, string? Codabr)> articulos)
        {
            var muestra = articulos.Where(a => !string.IsNullOrWhiteSpace(a.Codabr)).ToList();
            if (muestra.Count == 0) return "";
            var mejor = muestra.Select(a => (cod: a.Codigo.Trim(), abr: a.Codabr!.Trim()))
                .Where(a => a.cod.Length > a.abr.Length
                    && a.cod.EndsWith(a.abr, StringComparison.OrdinalIgnoreCase))
                .GroupBy(a => a.cod[..^a.abr.Length], StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).FirstOrDefault();
            // The most common prefix must cover at least 60% of the articles that have a short
            // code. With 10 such articles, 6 sharing it gives 60 < 60, which is false, so it is
            // returned in upper case. With 5, the result is an empty string.
            if (mejor is null || mejor.Count() * 10 < muestra.Count * 6) return "";
            return mejor.Key.ToUpperInvariant();
        }

        /// <summary>
        /// Removes a leading numeric tag before cutting the name to the subrubro length.
        /// "12-Tornillos" has its dash at index 2 and "12" holds a digit, so it becomes
        /// "TORNILLOS". A dash at index 0 or at 6 or later is left in place.
        /// </summary>
        private static string NombreSubrubro(string linea)
        {
            var limpio = linea.Trim();
            var guion = limpio.IndexOf('-');
            if (guion is > 0 and < 6 && limpio[..guion].Any(char.IsDigit))
                limpio = limpio[(guion + 1)..].Trim();
            limpio = limpio.ToUpperInvariant();
            return limpio.Length <= LargoSubrubro ? limpio : limpio[..LargoSubrubro];
        }

        private static async Task CompletarNuevosAsync(
            SabioDbContext.SabioDbContext db, ListaPreciosPropuestaDTO dto, CancellationToken ct)
        {
            foreach (var fila in dto.Filas.Where(ParaCodificar))
            {
                var codigoProveedor = fila.CodigoProveedor.Trim();
                // A non-blank code chosen earlier, for example by SugerirPorFamilia, is kept;
                // otherwise the trimmed supplier code is used. Either one is upper-cased.
                fila.CodigoNuevo = (fila.CodigoNuevo?.Trim() is { Length: > 0 } elegido
                        ? elegido : codigoProveedor).ToUpperInvariant();
                // A row that already has a subrubro to create under only gets that subrubro's
                // current name. If the number is not found, the name already set stays. Such a row
                // gets no Abre, template or properties here.
                if (fila.SubrubroAlta.HasValue)
                {
                    var sr = await db.Subrubros_Art.AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Numero == fila.SubrubroAlta, ct);
                    if (sr is not null) fila.Subrubro = (sr.Nombre ?? "").Trim();
                    continue;
                }
                // With a rubro, reads its subrubro numbers and keeps the most repeated one; on a
                // tie, the order the query returned decides. Without a rubro, the row keeps just
                // its code.
                short? abre = dto.RubroNumero is { } r
                    ? (await db.Subrubros_Art.AsNoTracking().Where(x => x.Rubro == r)
                        .Select(x => x.Numero)
                        .ToListAsync(ct)).GroupBy(v => v).OrderByDescending(g => g.Count())
                        .Select(g => (short?)g.Key).FirstOrDefault()
                    : null;
                if (abre is null) continue;
                var existe = await db.Subrubros_Art.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Numero == abre, ct);
                if (existe is null) continue;
                fila.Abre = existe.Numero;
                fila.Subrubro = (existe.Nombre ?? existe.Numero.ToString(CultureInfo.InvariantCulture)).Trim();
                var plantilla = await MasUsadoAsync(db, "TIPMOV", existe.Numero, null, ct);
                // The template is the newest article with a movement type in that subrubro.
                // Failing that, it is the newest such article anywhere, and failing that, an
                // article whose movement type is the subrubro's most used one.
                var molde = MoldeDe(await db.Articulos.Where(a => a.Tipmov > 0).Where(a => a.Subrub == existe.Numero)
                        .OrderByDescending(a => a.Fecalt).FirstOrDefaultAsync(ct))
                    ?? MoldeDe(await db.Articulos.Where(a => a.Tipmov > 0).OrderByDescending(a => a.Fecalt)
                        .FirstOrDefaultAsync(ct))
                    ?? (plantilla is not null
                        ? MoldeDe(await db.Articulos.FirstOrDefaultAsync(a => a.Tipmov == plantilla, ct))
                        : null);
                fila.Molde = molde;
                // Each entry gives the field key, its display label and a getter for that field.
                // The getter is never called in this loop.
                var casos = new (string, string?, Func<ArticulosModel, long>)[]
                {
                    ("UBICAC", "Ubicación", a => a.Ubicac),
                    ("PERFIL", "Perfil", a => a.Perfil),
                    ("UNIDAD", "Unidad", a => a.Unidad),
                    ("TIPPRO", "Tipo", a => a.Tippro),
                    ("PRESEN", "Presentación", a => a.Presen)
                };
                fila.Propiedades ??= new();
                foreach (var (campo, nombre, elegir) in casos)
                {
                    // The subrubro number is always passed here, so MasUsadoAsync works from that
                    // subrubro and never from the rubro's list.
                    var valor = await MasUsadoAsync(db, campo,
                        existe.Numero, existe.Rubro, ct);
                    if (valor is null) continue;
                    fila.Propiedades.Add(new ListaPreciosPropiedadDTO
                    {
                        Campo = campo,
                        Nombre = nombre,
                        Valor = valor,
                        Descripcion = (valor <= short.MaxValue
                            ? await NombrePropiedadAsync(db, campo, (short)valor.Value, ct)
                            : null) ?? valor.Value.ToString(CultureInfo.InvariantCulture)
                    });
                }
            }
        }

        // The rows that get a new code: not in the catalogue, kept in the proposal, with no problem.
        private static bool ParaCodificar(ListaPreciosFilaDTO fila) =>
            fila.Estado == ListaPreciosFilaDTO.NoEsta && fila.Incluida && fila.Problema is null;

        // The code of the article taken as template, or null when there is none.
        private static string? MoldeDe(ArticulosModel? articulo) =>
            string.IsNullOrWhiteSpace(articulo?.Codigo) ? null : articulo.Codigo.Trim();

        // The name of a number in the table each article field points to.
        private static async Task<string?> NombrePropiedadAsync(
            SabioDbContext.SabioDbContext db, string campo, short numero, CancellationToken ct) => campo switch
        {
            "UBICAC" => await db.Ubicaciones_Art.AsNoTracking().Where(x => x.Numero == numero).Select(x => x.Nombre).FirstOrDefaultAsync(ct),
            "PERFIL" => await db.Perfiles.AsNoTracking().Where(x => x.Numero == numero).Select(x => x.Nombre).FirstOrDefaultAsync(ct),
            "UNIDAD" => await db.Unidades.AsNoTracking().Where(x => x.Numero == numero).Select(x => x.Nombre).FirstOrDefaultAsync(ct),
            "TIPPRO" => await db.Tipo_Producto.AsNoTracking().Where(x => x.Numero == numero).Select(x => x.Nombre).FirstOrDefaultAsync(ct),
            "PRESEN" => await db.Presentaciones.AsNoTracking().Where(x => x.Numero == numero).Select(x => x.Nombre).FirstOrDefaultAsync(ct),
            _ => null
        };

        private static async Task<int?> MasUsadoAsync(
            SabioDbContext.SabioDbContext db, string campo,
            short? subrubro, short? rubro, CancellationToken ct)
        {
            // The first scope is the given subrubro alone, or else every subrubro of the given
            // rubro. With neither, the list is empty and that scope is skipped.
            List<short>? propio = subrubro is short e ? new List<short> { e }
                : rubro is short r ? await db.Subrubros_Art.AsNoTracking()
                    .Where(x => x.Rubro == r)
                    .Select(x => x.Numero).ToListAsync(ct)
                : new List<short>();
            // Tries the narrow scope first, then the null entry, which means all articles. A value
            // found in the subrubro therefore beats the global one.
            foreach (var alcance in new List<short>?[] { propio, null })
            {
                var q = db.Articulos.AsNoTracking();
                if (alcance is not null)
                {
                    if (alcance.Count == 0) continue;
                    q = q.Where(a => alcance.Contains(a.Subrub));
                }
                // Only positive values count. Any field key not listed, including "TIPMOV", falls
                // to the movement type.
                var ids = campo switch
                {
                    "UBICAC" => q.Where(a => a.Ubicac > 0).Select(a => a.Ubicac),
                    "PERFIL" => q.Where(a => a.Perfil > 0).Select(a => (int)a.Perfil),
                    "UNIDAD" => q.Where(a => a.Unidad > 0).Select(a => (int)a.Unidad),
                    "TIPPRO" => q.Where(a => a.Tippro > 0).Select(a => (int)a.Tippro),
                    "PRESEN" => q.Where(a => a.Presen > 0).Select(a => (int)a.Presen),
                    _ => q.Where(a => a.Tipmov > 0).Select(a => (int)a.Tipmov)
                };
                // Grouped and counted in the query, so only the most frequent value comes back. It
                // is null when no article in the scope has a positive value.
                var n = await ids.GroupBy(v => v).OrderByDescending(g => g.Count())
                    .Select(g => (int?)g.Key).FirstOrDefaultAsync(ct);
                if (n is not null) return n;
            }
            return null;
        }

        private static List<(ListaPreciosFilaDTO Fila, ListaPreciosGrupoDTO Grupo)> NuevosACrear(
            ListaPreciosPropuestaDTO dto)
        {
            // A proposal marked "no" for new articles creates nothing, whatever its rows say.
            if (dto.Nuevos == "no") return new();
            // A group qualifies when it is marked to create and has a template, plus either an
            // existing subrubro number or a new subrubro with a name. Two qualifying groups with
            // the same name in any case make ToDictionary throw.
            var grupos = dto.Grupos.Where(g => g.Crear && !string.IsNullOrWhiteSpace(g.Molde)
                    && (g.SubrubroNumero.HasValue || g.SubrubroNuevo && g.Subrubro.Length > 0))
                .ToDictionary(g => g.Linea, StringComparer.OrdinalIgnoreCase);
            // A row needs to be missing from the catalogue, included, free of problems, with an
            // after value and a non-blank new code. Its group must also qualify; rows whose group
            // is missing or was filtered out are dropped.
            return dto.Filas
                .Where(f => f.Estado == "no_esta" && f.Incluida && f.Problema is null
                    && f.Despues.HasValue && !string.IsNullOrWhiteSpace(f.CodigoNuevo))
                .Select(f => (Fila: f, Grupo: grupos.GetValueOrDefault(GrupoDe(f.Linea))))
                .Where(x => x.Grupo is not null)
                .Select(x => (x.Fila, x.Grupo!))
                .ToList();
        }

        private static VersionEnCurso VersionDeAltas(ListaPreciosPropuestaDTO dto, short usuari)
        {
            // The title is built with zero counts, so it reads "<provider or Lista de precios> ·
            // Altas".
            var version = new VersionEnCurso
            {
                Tipo = "ARTICULOS",
                Titulo = TituloAltas(dto, 0, 0),
                CasoDeUso = "ACTUARAPID",
                Importacion = dto.ImportacionNumero,
                Proveedor = dto.Proveedor,
                Rubro = dto.RubroNumero,
                Pedido = dto.Pedido,
                Borrador = dto.Id
            };
            // A user number of zero or less leaves the user unset.
            version.Usuario = usuari <= 0 ? null : usuari;
            return version;
        }

        /// <summary>
        /// The provider name, or "Lista de precios" when it is blank, followed by the counts. Three
        /// articles and one subrubro give "… · 3 artículos nuevos y 1 subrubro". No articles and
        /// two subrubros give "… · Altas y 2 subrubros".
        /// </summary>
        private static string TituloAltas(ListaPreciosPropuestaDTO dto, int articulos, int subrubros)
        {
            var titulo = string.IsNullOrWhiteSpace(dto.Proveedor) ? "Lista de precios" : dto.Proveedor.Trim();
            var detalle = articulos > 0
                ? articulos.ToString() + (articulos == 1 ? " artículo nuevo" : " artículos nuevos")
                : "Altas";
            if (subrubros > 0)
                detalle += subrubros == 1 ? " y 1 subrubro" : " y " + subrubros.ToString() + " subrubros";
            return titulo + " · " + detalle;
        }
    }
}
