using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Las variantes de los artículos del ERP: cómo se ordenan sus códigos, qué comparten sus
/// descripciones y cómo se limpian los nombres y valores que se comparan.
/// </summary>
public static class TiendanubeVariantes
{
    /// <summary>El código tal como se ordenan las variantes: sin los espacios con que lo rellena el ERP.</summary>
    public static string Orden(string codigo) => codigo?.Trim() ?? string.Empty;

    /// <summary>
    /// Cuántas palabras del comienzo comparten todas las descripciones, sin distinguir mayúsculas:
    /// "Café Molido" y "Café Grano" comparten una.
    /// </summary>
    public static int PalabrasComunes(List<string[]> palabras)
    {
        int comunes = 0;
        while (palabras.Count > 0 && palabras.All(p => p.Length > comunes
                   && string.Equals(p[comunes], palabras[0][comunes], StringComparison.OrdinalIgnoreCase)))
        {
            comunes++;
        }
        return comunes;
    }

    /// <summary>Recorta un texto: vacío o solo espacios cuenta como ningún texto (<c>null</c>).</summary>
    public static string? Limpio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

    /// <summary>El nombre de producto que lleva un artículo separado: el ERP no lo vuelve a juntar con otros.</summary>
    public const string Separado = "(suelto)";

    /// <summary>El atributo de texto del ERP que guarda el producto de la tienda de cada artículo, si las reglas no tienen uno.</summary>
    public const string AtributoDeProducto = "Producto en la tienda";

    /// <summary>
    /// Los grupos que el ERP guarda en los atributos de sus artículos, por cabeza (su primer código): el nombre
    /// del producto en <c>reglas.AtributoProducto</c> y el valor de cada propiedad en <c>reglas.AtributosVariante</c>.
    /// Con <paramref name="codigos"/>, sólo los grupos que tocan alguno; <paramref name="unicos"/> deja también los de un solo artículo.
    /// </summary>
    public static async Task<Dictionary<string, TiendanubeGrupoErp>> GruposAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, IReadOnlyCollection<string>? codigos, bool unicos, CancellationToken ct)
    {
        Dictionary<string, TiendanubeGrupoErp> grupos = new(StringComparer.OrdinalIgnoreCase);
        if (reglas.AtributoProducto is not int producto) return grupos;
        List<int> propiedades = reglas.AtributosVariante;
        var nombres = await db.Atributos_Articulos.AsNoTracking().Where(aa => aa.Atributo == producto && aa.Valor != null && aa.Valor != "" && aa.Valor != Separado).Select(aa => new { aa.Codart, aa.Valor }).ToListAsync(ct);
        var valores = (await db.Atributos_Articulos.AsNoTracking().Where(aa => propiedades.Contains(aa.Atributo) && aa.Valor != null && aa.Valor != "").Select(aa => new { aa.Codart, aa.Atributo, aa.Valor }).ToListAsync(ct))
            .ToLookup(v => v.Codart.Trim(), StringComparer.OrdinalIgnoreCase);
        Dictionary<int, string> nombresDe = await db.Atributos.AsNoTracking().Where(a => propiedades.Contains(a.Numero)).ToDictionaryAsync(a => a.Numero, a => (a.Nombre ?? string.Empty).Trim(), ct);
        HashSet<string>? buscados = codigos?.Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Los artículos con el mismo nombre de producto (sin distinguir mayúsculas) son un grupo.
        foreach (var grupo in nombres.GroupBy(n => AtributoEtiquetas.Normalizar(n.Valor)))
        {
            List<string> miembros = grupo.Select(n => n.Codart.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(Orden, StringComparer.OrdinalIgnoreCase).ToList();
            if ((!unicos && miembros.Count < 2) || (buscados != null && !miembros.Any(buscados.Contains))) continue;
            // Las propiedades que usa alguno de sus artículos, en el orden de las reglas.
            List<int> usadas = propiedades.Where(p => miembros.Any(m => valores[m].Any(v => v.Atributo == p))).ToList();
            grupos[miembros[0]] = new TiendanubeGrupoErp(miembros[0], grupo.First().Valor!.Trim(), usadas.Select(p => nombresDe.GetValueOrDefault(p) ?? $"Atributo {p}").ToList(),
                miembros.Select(m => new TiendanubeVarianteErp(m, usadas.Select(p => Limpio(valores[m].FirstOrDefault(v => v.Atributo == p)?.Valor) ?? string.Empty).ToList())).ToList());
        }
        return grupos;
    }

    /// <summary>Los códigos que alguien separó (<see cref="Separado"/>): no se les sugiere grupo.</summary>
    public static async Task<HashSet<string>> SeparadosAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, CancellationToken ct) =>
        reglas.AtributoProducto is not int producto ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : (await db.Atributos_Articulos.AsNoTracking().Where(aa => aa.Atributo == producto && aa.Valor == Separado).Select(aa => aa.Codart).ToListAsync(ct))
                .Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Separa esos artículos: les quita los valores de variante y les deja <see cref="Separado"/> como producto.</summary>
    public static Task SepararAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, List<string> codigos, CancellationToken ct) =>
        GrabarAsync(db, reglas, codigos.Select(c => (c, (string?)Separado, new Dictionary<int, string>())), ct);

    /// <summary>
    /// Graba un grupo en los atributos de sus artículos: el nombre del producto y el valor de cada propiedad
    /// (<paramref name="atributos"/>, en el orden de los valores). A los de <paramref name="liberar"/> les quita el grupo.
    /// </summary>
    public static Task GrabarGrupoAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, string nombre, List<int> atributos, List<TiendanubeVarianteErp> variantes, IEnumerable<string> liberar, CancellationToken ct) =>
        GrabarAsync(db, reglas, variantes.Select(v => (v.Codigo, (string?)nombre, atributos.Select((a, i) => (a, i < v.Valores.Count ? v.Valores[i] : null)).Where(x => Limpio(x.Item2) != null).ToDictionary(x => x.a, x => x.Item2!)))
            .Concat(liberar.Select(c => (c, (string?)null, new Dictionary<int, string>()))), ct);

    // Deja, en cada artículo, su producto y sus valores; los atributos de variante que no trae quedan vacíos. Todo o nada.
    private static async Task GrabarAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, IEnumerable<(string Codigo, string? Producto, Dictionary<int, string> Valores)> filas, CancellationToken ct)
    {
        int producto = reglas.AtributoProducto!.Value;
        var lista = filas.ToList();
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            db.ChangeTracker.Clear();
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            foreach (var (codigo, nombre, valores) in lista)
            {
                await PonerAsync(db, producto, codigo, nombre, ct);
                foreach (int atributo in reglas.AtributosVariante.Union(valores.Keys))
                    await PonerAsync(db, atributo, codigo, valores.GetValueOrDefault(atributo), ct);
            }
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        });
    }

    // El valor del atributo en el artículo: lo agrega, lo cambia o, si viene vacío, lo quita.
    private static async Task PonerAsync(SabioDbContext.SabioDbContext db, int atributo, string codigo, string? valor, CancellationToken ct)
    {
        Atributos_ArticulosModel? fila = await db.Atributos_Articulos.FirstOrDefaultAsync(aa => aa.Atributo == atributo && aa.Codart == codigo, ct);
        if (Limpio(valor) is not string texto) { if (fila != null) db.Atributos_Articulos.Remove(fila); }
        else if (fila == null) db.Atributos_Articulos.Add(new Atributos_ArticulosModel { Atributo = atributo, Codart = codigo, Valor = texto });
        else fila.Valor = texto;
    }

    /// <summary>
    /// Los atributos de texto del ERP que guardan el producto y cada propiedad: los que ya están en las reglas
    /// (por nombre) o nuevos, que se agregan a las reglas. Guardo dice si las reglas cambiaron y hay que grabarlas.
    /// </summary>
    public static async Task<(List<int> Atributos, bool Guardo, string? Error)> AsegurarAtributosAsync(SabioDbContext.SabioDbContext db, TiendanubeReglasDTO reglas, List<string> propiedades, CancellationToken ct)
    {
        bool guardo = false;
        string? error;
        List<int> atributos = [];
        if (reglas.AtributoProducto == null)
        {
            (int numero, _, _, error) = await TiendanubeErp.CrearAtributoDeTextoAsync(db, AtributoDeProducto, ct);
            if (error != null) return (atributos, guardo, error);
            reglas.AtributoProducto = numero;
            guardo = true;
        }
        List<int> enReglas = reglas.AtributosVariante;
        Dictionary<int, string> nombres = await db.Atributos.AsNoTracking().Where(a => enReglas.Contains(a.Numero)).ToDictionaryAsync(a => a.Numero, a => AtributoEtiquetas.Normalizar(a.Nombre), ct);
        foreach (string propiedad in propiedades)
        {
            int numero = enReglas.FirstOrDefault(n => nombres.GetValueOrDefault(n) == AtributoEtiquetas.Normalizar(propiedad));
            if (numero == 0)
            {
                (numero, _, _, error) = await TiendanubeErp.CrearAtributoDeTextoAsync(db, propiedad.Trim(), ct);
                if (error != null) return (atributos, guardo, error);
                enReglas.Add(numero);
                guardo = true;
            }
            atributos.Add(numero);
        }
        return (atributos, guardo, null);
    }
}
