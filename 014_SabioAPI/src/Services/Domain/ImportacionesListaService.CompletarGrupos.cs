using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        // A name from the base as it reads in Windows-1252, the code page of the legacy tables:
        // trimmed, null as empty, characters the page lacks shown as '?'.
        private static string A1252(string? texto)
        {
            var cp = System.Text.Encoding.GetEncoding(1252);
            return cp.GetString(cp.GetBytes((texto ?? "").Trim()));
        }

        private static async Task CompletarGruposAsync(
            SabioDbContext.SabioDbContext db, ListaPreciosPropuestaDTO dto, CancellationToken ct)
        {
            // 3.  Los datos del molde de cada línea, a partir del artículo de igual
            //     código que ya está en la base.
            var moldes = dto.Grupos.Select(g => g.Molde).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no molde codes, the query is skipped and the list is left empty.
            var articulos = moldes.Count == 0
                ? []
                : await db.Articulos.AsNoTracking()
                    .Where(a => moldes.Contains(a.Codigo))
                    .Select(a => new
                    {
                        a.Codigo, a.Descri, a.Modelo, a.Perfil, a.Unidad, a.Tippro,
                        a.Presen, a.Tipmov, a.Ubicac, a.Iva,
                    })
                    .ToListAsync(ct);

            // Modelo y marca de cada molde.
            var modelos = articulos.Select(f => f.Modelo).Distinct().ToList();

            var marcas = modelos.Count == 0
                ? []
                : await (from m in db.Modelo.AsNoTracking()
                         join ma in db.Marca.AsNoTracking() on m.Marca equals ma.Numero
                         where modelos.Contains(m.Numero)
                         select new { m.Numero, Modelo = m.Nombre, Marca = ma.Nombre })
                    .ToListAsync(ct);

            // Los nombres de cada tabla, para mostrar el valor de cada campo.
            var perfiles = await db.Perfiles.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
            var unidades = await db.Unidades.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
            var tiposProducto = await db.Tipo_Producto.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
            var presentaciones = await db.Presentaciones.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
            var tiposMov = await db.Tipomov.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
            var ubicaciones = await db.Ubicaciones_Art.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);
            var rubros = await db.Rubros_Art.AsNoTracking()
                .Select(x => new { x.Numero, x.Nombre }).ToListAsync(ct);

            // (Marca, Modelo) del molde, para el aviso del paso siguiente.
            var marcaModelo = new Dictionary<string, (string? Marca, string? Modelo)>(StringComparer.OrdinalIgnoreCase);

            var opciones = new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);
            // ToDictionary throws if a table repeats a Numero. The cast to int matches the int
            // numbers in datos below.
            opciones["UNIDAD"] = unidades.ToDictionary(x => (int)x.Numero, x => A1252(x.Nombre));
            opciones["PERFIL"] = perfiles.ToDictionary(x => (int)x.Numero, x => A1252(x.Nombre));
            opciones["TIPPRO"] = tiposProducto.ToDictionary(x => (int)x.Numero, x => A1252(x.Nombre));
            opciones["PRESEN"] = presentaciones.ToDictionary(x => (int)x.Numero, x => A1252(x.Nombre));
            opciones["TIPMOV"] = tiposMov.ToDictionary(x => (int)x.Numero, x => A1252(x.Nombre));
            opciones["UBICAC"] = ubicaciones.ToDictionary(x => x.Numero, x => A1252(x.Nombre));

            foreach (var g in dto.Grupos)
            {
                // Los números ya elegidos para los datos que faltaban.
                var elegidos = g.DatosMolde
                    .Where(d => d.Falta && d.Campo != null && d.Numero > 0)
                    .ToDictionary(d => d.Campo!, d => d.Numero!.Value, StringComparer.Ordinal);

                // The list is rebuilt on every call, so the values the user already chose for
                // missing fields are read into elegidos first. Without that step, a second pass
                // would forget those choices and suggest the most used value again.
                g.DatosMolde = new List<ListaPreciosDatoDTO>();
                // This match ignores case and surrounding spaces, like moldes, so a code stored
                // with different case or padding is still found.
                var molde = articulos.FirstOrDefault(a =>
                    string.Equals(a.Codigo?.Trim(), g.Molde?.Trim(), StringComparison.OrdinalIgnoreCase));

                if (molde is null)
                {
                    g.MoldeDescripcion = null;   // el front avisa "no está en la base"
                    continue;
                }

                g.MoldeDescripcion = A1252(molde.Descri);

                var art = marcas.FirstOrDefault(m => m.Numero == molde.Modelo);

                // Only groups with a molde get an entry. Rows of other groups get (null, null)
                // from GetValueOrDefault further down.
                marcaModelo[g.Linea] = (art?.Marca?.Trim(), art?.Modelo?.Trim());

                g.DatosMolde.Add(new ListaPreciosDatoDTO
                {
                    Rotulo = "Marca y modelo",
                    Valor = art == null
                        ? "—"
                        : $"{A1252(art.Marca)} › {A1252(art.Modelo)}",
                });
                g.DatosMolde.Add(new ListaPreciosDatoDTO
                {
                    Rotulo = "IVA",
                    Valor = molde.Iva is { } v ? v.ToString("0.##", EsAr) + " %" : "—",
                });


                var datos = new (string Campo, string Rotulo, int valor)[]
                {
                    ("UNIDAD", "Unidad", molde.Unidad),
                    ("PERFIL", "Perfil", molde.Perfil),
                    ("TIPPRO", "Tipo de producto", molde.Tippro),
                    ("PRESEN", "Presentación", molde.Presen),
                    ("TIPMOV", "Tipo contable", molde.Tipmov),
                    ("UBICAC", "Ubicación", molde.Ubicac),
                };

                foreach (var (campo, rotulo, numero) in datos)
                {
                    var entrada = new ListaPreciosDatoDTO
                    {
                        Rotulo = rotulo,
                        Campo = campo,
                        Numero = numero,
                    };

                    // A number of zero or less counts as missing. It is flagged with Falta so the
                    // next call can keep whatever the user picks for it.
                    if (numero <= 0)
                    {
                        entrada.Falta = true;

                        // El que ya se había elegido o, si no, el más usado,
                        // para no dejar el número en cero.
                        entrada.Numero = elegidos.TryGetValue(campo, out var elegido)
                            ? elegido
                            : await MasUsadoAsync(db, campo, g.SubrubroNumero, g.RubroNumero ?? dto.RubroNumero, ct);
                    }

                    // Every field in datos needs a key in opciones, or this indexer throws. A
                    // number that is not positive or not in the table shows "—".
                    entrada.Valor = entrada.Numero is > 0 and var n && opciones[campo].TryGetValue(n, out var nombre)
                        ? nombre
                        : "—";

                    g.DatosMolde.Add(entrada);
                }
            }

            // 4.  Los datos de cada fila: su molde y su rubro.
            var porLinea = dto.Grupos.ToDictionary(g => g.Linea, StringComparer.OrdinalIgnoreCase);

            // Only rows not yet in the base get a group, a code and a problem check.
            var nuevos = dto.Filas.Where(f => f.Estado == "no_esta").ToList();
            foreach (var f in nuevos)
            {
                if (porLinea.TryGetValue(GrupoDe(f.Linea), out var g))
                {
                    f.Rubro = rubros.FirstOrDefault(r => r.Numero == g.RubroNumero)?.Nombre?.Trim();

                    // A row with its own new subrubro keeps it. Only a row without one takes the
                    // subrubro from its group's header.
                    if (f.SubrubroAlta is null)
                        f.Subrubro = g.Subrubro;   // renglón del grupo nuevo: el de su cabecera

                    (f.Marca, f.Modelo) = marcaModelo.GetValueOrDefault(g.Linea);
                }
            }

            // 5.  Los códigos internos de los artículos que se van a dar de alta:
            //     el prefijo de su grupo seguido del código del proveedor.
            //     Subrubro nuevo: su prefijo se busca una sola vez.
            var prefijoPorSubrubro = new Dictionary<short, string?>();

            // Rows that already have a code, such as one typed by the user, are left untouched.
            foreach (var f in nuevos.Where(f => string.IsNullOrWhiteSpace(f.CodigoNuevo)))
            {
                string? prefijo = null;

                if (f.SubrubroAlta is { } sub)
                {
                    // A null prefix is cached as well, so a subrubro with no prefix is looked up
                    // only once.
                    if (!prefijoPorSubrubro.TryGetValue(sub, out prefijo))
                        prefijoPorSubrubro[sub] = prefijo =
                            await PrefijoDeAsync(db, sub, ct);
                }
                else if (porLinea.TryGetValue(GrupoDe(f.Linea), out var g))
                    prefijo = g.PrefijoCodigo;

                // With no prefix, the code stays empty and the row is later flagged as missing it.
                // For example, prefix "ab" and supplier code " x12 " give "ABX12".
                if (prefijo is not null)
                    f.CodigoNuevo = (prefijo + f.CodigoProveedor.Trim()).ToUpperInvariant();
            }

            // 6.  Los problemas de cada fila nueva; cada grupo cuenta al final
            //     sus filas nuevas y las que tienen problemas.
            //     Las filas ya marcadas como cargadas conservan su aviso.
            var codigosNuevos = nuevos.Select(f => f.CodigoNuevo).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // La consulta se parte en tandas de códigos.
            var yaExisten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With AltasPorTanda at 500 and 1200 codes, this makes three queries of 500, 500 and
            // 200.
            for (var i = 0; i < codigosNuevos.Count; i += AltasPorTanda)
            {
                var tanda = codigosNuevos.Skip(i).Take(AltasPorTanda).ToList();
                var quedaron = await db.Articulos.AsNoTracking()
                    .Where(a => tanda.Contains(a.Codigo))
                    .Select(a => a.Codigo)
                    .ToListAsync(ct);

                // Stored codes are trimmed so they match the trimmed codes built above.
                foreach (var c in quedaron)
                    yaExisten.Add(c.Trim());
            }

            // Duplicates are checked among the new rows only and ignore case, so "ABX1" and "abx1"
            // collide.
            var repetidos = nuevos.Where(f => f.CodigoNuevo is not null)
                .GroupBy(f => f.CodigoNuevo!, StringComparer.OrdinalIgnoreCase)
                .Where(gr => gr.Count() > 1)
                .Select(gr => gr.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var f in nuevos)
            {
                // Rows already marked as loaded keep their notice and skip every check below.
                if (f.Problema?.StartsWith(YaCargado, StringComparison.Ordinal) == true)
                    continue;

                var codigoN = f.CodigoNuevo ?? "";

                // Checks run in order and the first that applies wins, so each row carries at most
                // one problem. An empty code hides length, duplicate and description problems.
                f.Problema = codigoN.Length == 0
                    ? "Falta el código interno" :
                        codigoN.Length > LargoCodigo
                    ? $"El código interno {codigoN} pasa de {LargoCodigo} letras"

                        : yaExisten.Contains(codigoN)
                    ? $"Ya hay un artículo con el código {codigoN}"

                        : repetidos.Contains(codigoN)
                    ? $"Otro nuevo tiene el mismo código interno {codigoN}"

                        : string.IsNullOrWhiteSpace(f.TextoArchivo)
                    ? "Sin descripción en el archivo: escribila" : null;
            }

            foreach (var g in dto.Grupos)
            {
                // The rows counted here include those that kept their "already loaded" notice.
                // Those rows also count in ConProblemas, since their Problema is not null.
                var deLinea = nuevos.Where(f => GrupoDe(f.Linea) == g.Linea).ToList();

                g.Cantidad = deLinea.Count;
                g.ConProblemas = deLinea.Count(f => f.Problema is not null);
            }
        }
    }
}
