using QuataTia.DTOs.Articulos;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Propone variantes para AGRUPAR bajo un mismo producto lo que en la tienda son productos
/// sueltos del mismo modelo (como "Café Molido" y "Café en Grano", distintos SKU aunque el mismo
/// código base en el ERP).
/// </summary>
public static class TiendanubeSugerencias
{

    /// <summary>Para el producto nuevo, cuando no se indica otra cosa, se propone esta propiedad.</summary>
    public const string PropiedadPorDefecto = "Variante";

    /// <summary>
    /// Propone cómo LIGAR productos sueltos de la tienda bajo un mismo producto: con qué propiedades
    /// y qué valor le toca a cada código.
    ///
    /// Los artículos se agrupan por su clave (el abreviado o el código base). Un grupo solo se
    /// propone si sus descripciones comparten el comienzo y difieren a lo sumo en una palabra final,
    /// y si no todas sus variantes están ya publicadas. Si ninguna lo está, se propone un producto
    /// nuevo con la propiedad indicada; si algunas lo están en un mismo producto, se usan las
    /// propiedades de ese producto.
    /// </summary>
    public static List<TiendanubeSugerencia> Proponer(
        IEnumerable<TiendanubeArticuloVenta> sueltos,
        IReadOnlyDictionary<string, (TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante)> indice,
        string propiedad)
    {
        List<TiendanubeSugerencia> sugerencias = new();
        // Articles without a key are dropped, and keys are compared case-insensitively.
        // Single-item groups are skipped because one article cannot form variants.
        foreach (IGrouping<string, (TiendanubeArticuloVenta Articulo, string Clave)> grupo in sueltos
            .Select(a => (Articulo: a, Clave: Clave(a)))
            .Where(a => a.Clave is not null)
            .GroupBy(a => a.Clave, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1))
        {
            // Sorting by the normalized code gives a stable variant order, and palabras, valores
            // and publicados all share these indexes.
            List<TiendanubeArticuloVenta> variantes = grupo.Select(g => g.Articulo).OrderBy(a => TiendanubeVariantes.Orden(a.Codigo), StringComparer.OrdinalIgnoreCase).ToList();

            // Las descripciones deben compartir el comienzo y diferir como mucho en una palabra final
            List<string[]> palabras = variantes.Select(a => a.Descripcion.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
            int comunes = TiendanubeVariantes.PalabrasComunes(palabras);
            // Requiring at least one common word avoids merging unrelated descriptions. Each
            // description may add at most one word, so "Café Molido" and "Café en Grano" (one
            // common word, two extra) are rejected.
            if (comunes == 0 || palabras.Any(p => p.Length - comunes > 1))
            {
                continue;
            }

            // El valor de cada variante sale del resto de su código o de la palabra que sigue a las comunes; los que indican unidad no cuentan
            List<string> valores = variantes.Select((a, i) =>
            {
                // The code suffix wins over the description. For clave "CAF" and codigo "CAF-MOL",
                // the value is "MOL"; if the code does not start with the key, the next
                // description word is used.
                string valor = Resto(a.Codigo, grupo.Key) ?? (palabras[i].Length > comunes ? palabras[i][comunes] : string.Empty);
                // Unit markers such as "UN" become empty, which blocks a new product below because
                // every value must be non-empty.
                return SinVariante.Contains(AtributoEtiquetas.Normalizar(valor)) ? string.Empty : valor;
            }).ToList();

            // Lo que la tienda ya conoce
            List<(int Indice, bool EnTienda, (TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante) Mapa)> publicados = variantes
                .Select((a, i) => { (bool enTienda, (TiendanubeProductoMapa? p, TiendanubeVarianteMapa? v)) = (indice.TryGetValue(a.Codigo, out var mapa), mapa); return (Indice: i, EnTienda: enTienda, Mapa: (Producto: p!, Variante: v!)); })
                .Where(p => p.EnTienda)
                .ToList();
            // If every variant is already published, there is nothing to link.
            if (publicados.Count == variantes.Count)
            {
                continue;
            }
            if (publicados.Count == 0)
            {
                // Ninguna está publicada: producto nuevo con la propiedad indicada, si cada variante tiene un valor propio y distinto
                if (!valores.Any(v => v.Length == 0) && valores.Select(AtributoEtiquetas.Normalizar).Distinct().Count() == valores.Count)
                {
                    // The product name is the shared leading words of the first description; the
                    // single property is the one passed in.
                    sugerencias.Add(new TiendanubeSugerencia(string.Join(' ', palabras[0].Take(comunes)), [propiedad], variantes.Select((a, i) => new TiendanubeVarianteErp(a.Codigo, [valores[i]])).ToList()));
                }
                continue;
            }

            // Algunas ya están publicadas en un mismo producto: se usan sus propiedades, y el valor de las que faltan va en la propiedad que más coincide con las publicadas
            TiendanubeProductoMapa producto = publicados[0].Mapa.Producto;
            // Only proposed when every published variant belongs to the same product and that
            // product has properties; otherwise the group is dropped without a suggestion.
            if (producto.Atributos.Count > 0 && !publicados.Any(p => p.Mapa.Producto.Id != producto.Id))
            {
                (int Posicion, int Cuantos) lista = Enumerable.Range(0, producto.Atributos.Count)
                    .Select(i => (Posicion: i, Cuantos: publicados.Count(p => i < p.Mapa.Variante.Valores.Count && AtributoEtiquetas.Normalizar(p.Mapa.Variante.Valores[i]) == AtributoEtiquetas.Normalizar(valores[p.Indice]) && valores[p.Indice].Length > 0)))
                    .OrderByDescending(x => x.Cuantos).First();
                // When no published value matches any property but the product has exactly one,
                // unpublished values go there; with several properties and no match, indiceValor
                // is -1, so new variants get only empty values.
                int indiceValor = lista.Cuantos > 0 ? lista.Posicion : producto.Atributos.Count == 1 ? 0 : -1;
                sugerencias.Add(new TiendanubeSugerencia(
                    TiendanubeVariantes.Limpio(producto.Nombre),
                    producto.Atributos.ToList(),
                    variantes.Select((a, i) =>
                    {
                        (int, bool Publicado, (TiendanubeProductoMapa, TiendanubeVarianteMapa)) enTienda = publicados.FirstOrDefault(p => p.Indice == i);
                        // Published variants keep their store values, padded with empty strings
                        // when they have fewer values than the product has properties; unpublished
                        // ones get their value only at indiceValor.
                        return new TiendanubeVarianteErp(a.Codigo, Enumerable.Range(0, producto.Atributos.Count).Select(n => enTienda.Publicado ? (n < enTienda.Item3.Item2.Valores.Count ? TiendanubeVariantes.Limpio(enTienda.Item3.Item2.Valores[n]) : string.Empty) : (n == indiceValor ? valores[i] : string.Empty)).ToList());
                    }).ToList()));
            }
        }
        return sugerencias;
    }

    /// <summary>La propiedad cuyo valor la tienda más suele repetir al final del SKU de sus variantes; si no hay ninguna, <see cref="PropiedadPorDefecto"/>.</summary>
    public static string PropiedadHabitual(TiendanubeMapaTienda catalogo)
    {
        Dictionary<string, int> usos = new(StringComparer.OrdinalIgnoreCase);
        foreach (TiendanubeProductoMapa producto in catalogo.Productos.Values.Where(p => p.Atributos.Count > 0))
        {
            foreach (TiendanubeVarianteMapa variante in producto.Variantes.Where(v => !string.IsNullOrWhiteSpace(v.Sku)))
            {
                for (int i = 0; i < producto.Atributos.Count && i < variante.Valores.Count; i++)
                {
                    // Counts a property only when its value ends the variant's SKU, for example
                    // SKU "REM-ROJO" with value "Rojo", ignoring case and surrounding spaces.
                    if (variante.Valores[i].Length > 0 && variante.Sku.Trim().EndsWith(variante.Valores[i].Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        string propiedad = TiendanubeVariantes.Limpio(producto.Atributos[i]);
                        if (propiedad is { Length: > 0 })
                        {
                            usos[propiedad] = usos.GetValueOrDefault(propiedad) + 1;
                        }
                    }
                }
            }
        }
        // Ties are resolved by dictionary enumeration order. An empty catalog, or one where no
        // value matches a SKU, falls back to PropiedadPorDefecto.
        return usos.Count > 0 ? usos.OrderByDescending(c => c.Value).First().Key : PropiedadPorDefecto;
    }

    /// <summary>Clave de agrupación: el abreviado si difiere del código, o el código sin su último tramo tras el guion.</summary>
    private static string? Clave(TiendanubeArticuloVenta a)
        => !string.IsNullOrWhiteSpace(a.Abreviado) && !string.Equals(a.Abreviado.Trim(), a.Codigo, StringComparison.OrdinalIgnoreCase)
            ? a.Abreviado.Trim()
            : a.Codigo.LastIndexOf('-') is var i && i > 0 && i < a.Codigo.Length - 1 ? a.Codigo[..i] : null;

    /// <summary>
    /// Returns null when the code does not start with the key or nothing remains after removing
    /// separators, so the caller falls back to the description word.
    /// </summary>
    private static string? Resto(string codigo, string clave)
        => codigo.StartsWith(clave, StringComparison.OrdinalIgnoreCase)
            ? codigo[clave.Length..].TrimStart('-', '_', '.', '/', ' ').Trim() is { Length: > 0 } resto ? resto : null
            : null;

    /// <summary>Valores que indican que el artículo es una unidad, no una variante.</summary>
    private static readonly HashSet<string> SinVariante = new(StringComparer.OrdinalIgnoreCase) { "U", "UN", "UNI", "UNICO", "UNICA" };
}

/// <summary>Variante que entrega un código del ERP: su código y los valores que le tocan, uno por propiedad.</summary>
public sealed record TiendanubeVarianteErp(string Codigo, List<string> Valores);

/// <summary>Grupo de códigos del ERP: código base, nombre, propiedades y la variante que le toca a cada código, con sus valores.</summary>
public sealed record TiendanubeGrupoErp(string Cabeza, string Nombre, List<string> Atributos, List<TiendanubeVarianteErp> Variantes);
