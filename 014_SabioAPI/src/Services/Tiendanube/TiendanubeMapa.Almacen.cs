using Comunes;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube;

// ------------------------------------------------------------ los mapas

/// <summary>Una categoría, con su padre para armar "Luces > Balizadoras".</summary>
public sealed record TiendanubeCategoriaMapa(string Nombre, long Padre);

/// <summary>
/// La foto de una tienda: casi todo el catálogo, por producto, con sus variantes y el desglose de
/// stock por depósito.
/// </summary>
/// <remarks>
/// Guarda el SKU de cada variante (la clave de la conciliación), su stock, precio y peso, y la
/// URL, el nombre, la visibilidad, las categorías y la primera foto de cada producto.
/// </remarks>
public sealed class TiendanubeMapaTienda
{
    /// <summary>En qué tienda se leyó, para no confundir dos tiendas con el mismo alias.</summary>
    public long? TiendaId {get;set;}

    /// <summary>Cuándo se leyó entera por última vez.</summary>
    public DateTime? LeidaEl {get;set;}

    /// <summary>Los productos, por su id numérico.</summary>
    public Dictionary<long, TiendanubeProductoMapa> Productos {get;set;} = [];

    /// <summary>Las categorías, por su id numérico.</summary>
    public Dictionary<long, TiendanubeCategoriaMapa> Categorias {get;set;} = [];

    // --------------------------------------------------------- consultas

    /// <summary>
    /// Los SKU de variante que más de un producto o talle usa: el puntero los excluye, porque el
    /// mapa no dice cuál de los dos es el que se ve al leerlo.
    /// </summary>
    public HashSet<string> Repetidos()
    {
        // Variants with a null or blank SKU give no key and are left out, so they never count as
        // repeated.
        List<string> varios = [];
        foreach (TiendanubeProductoMapa p in Productos.Values)
            foreach (TiendanubeVarianteMapa v in p.Variantes)
            {
                string? clave = TiendanubeMapa.Clave(v.Sku);
                if (clave is not null) varios.Add(clave);
            }
        // Groups case-insensitively over keys already upper-cased by Clave, so "abc " and "ABC"
        // count as the same SKU. A SKU that appears twice on the same product also counts as
        // repeated.
        return varios.GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1).Select(g => g.Key)
                     .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Arma el mapa por SKU de variante. De un SKU repetido queda el primero que aparece.</summary>
    public Dictionary<string, (TiendanubeProductoMapa Producto, TiendanubeVarianteMapa Variante)> PorSku()
    {
        Dictionary<string, (TiendanubeProductoMapa, TiendanubeVarianteMapa)> porSku =
            new(StringComparer.OrdinalIgnoreCase);

        foreach (TiendanubeProductoMapa p in Productos.Values)
            foreach (TiendanubeVarianteMapa v in p.Variantes)
            {
                string? clave = TiendanubeMapa.Clave(v.Sku);
                // TryAdd keeps the first pairing, and Dictionary order is not guaranteed. So for a
                // repeated SKU, which product wins depends on the order of Productos; callers that
                // care should use Repetidos to exclude it.
                if (clave is not null) porSku.TryAdd(clave, (p, v));
            }
        return porSku;
    }
}

// ------------------------------------------------------------ TiendanubeMapa

/// <summary>
/// Los mapas de tiendanube, de las tiendas que están en esta máquina.
/// </summary>
/// <remarks>
/// Dos tareas: armarlos leyendo la API, que trae varias páginas y tarda; y darlos. Por eso se
/// leen una sola vez y se dejan en memoria; el disco sirve para que el mapa sobreviva al reinicio.
///
/// La conexión entra como parámetro y no se guarda: el mapa es de la tienda, no de la llave.
///
/// Hay dos lecturas con costos distintos. El mapa entero —una pasada por todos los productos y
/// todas las categorías— y las que tocan una sola entrada:
/// <see cref="ReleerProductoAsync"/> y <see cref="QuitarAsync"/>, y esa es la razón de que el
/// mapa se guarde por producto.
/// </remarks>
public sealed class TiendanubeMapa
{
    // Sólo estos campos: los textos y el html de descripción pesan mucho más que lo que el mapa
    // guarda.
    public const string Campos = "id,name,canonical_url,visibility,brand,attributes,"
                               + "categories,images,variants,updated_at,tags,free_shipping";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Cuánto vale por defecto la marca de lo que uno mismo mandó.
    /// </summary>
    private static readonly TimeSpan VentanaPropios = TimeSpan.FromMinutes(2);

    // TiendanubeApp hace el armado del encabezado de la API y la lectura de un Json crudo.
    private readonly TiendanubeApp _app;

    // Dónde van los archivos del mapa, uno por tienda.
    private readonly string _raiz;

    private readonly ConcurrentDictionary<string, TiendanubeMapaTienda> _enMemoria =
        new(StringComparer.OrdinalIgnoreCase);

    // Un candado por tienda, para no escribir dos veces el mismo archivo.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _candados =
        new(StringComparer.OrdinalIgnoreCase);

    // Las agrupaciones que uno mismo mandó, por tienda y clave, con hasta cuándo vale la marca:
    // el reflejo que llega dentro de esa ventana no se toma por un cambio ajeno.
    private readonly ConcurrentDictionary<string, DateTime> _propios =
        new(StringComparer.OrdinalIgnoreCase);

    public TiendanubeMapa(TiendanubeApp app)
    {
        _app = app;
        _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "mapa");
    }

    /// <summary>El sku, recortado y en mayúsculas: la clave con que se compara y se busca.</summary>
    public static string? Clave(string? sku)
        => string.IsNullOrWhiteSpace(sku) ? null : sku.Trim().ToUpperInvariant();

    /// <summary>El mapa de una tienda: de la memoria, o del disco la primera vez. Nunca es null.</summary>
    public TiendanubeMapaTienda Leer(string alias)
        => _enMemoria.GetOrAdd(alias, CargarDeDisco);

    // --------------------------------------------------------- lo que trae

    /// <summary>
    /// Lee de la tienda todo lo que el mapa guarda —productos, variantes y categorías de cada
    /// uno—, le cuenta el avance a quien pregunte y guarda el resultado.
    /// </summary>
    public async Task<TiendanubeMapaTienda> LeerTiendaAsync(
        string alias, TiendanubeConexion conexion,
        Action<int>? avance = null, CancellationToken ct = default)
    {
        TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);

        // The map is built into a fresh object and only swapped in by GuardarAsync. Readers keep
        // seeing the old map until the whole store and its categories have been read.
        TiendanubeMapaTienda nuevo = new();
        for (int pagina = 1; ; pagina++)
        {
            JsonNode? raiz = await api.LeerAsync(
                $"products?per_page=200&page={pagina}&fields={Campos}", ct);
            // An error object means the store could not be read whole: the map in memory and on
            // disk is kept as it was. Null (a 404 past the last page) or an empty array ends the
            // reading.
            if (raiz is not null and not JsonArray) return Leer(alias);
            if (raiz is not JsonArray productos || productos.Count == 0) break;

            foreach (JsonObject p in productos.OfType<JsonObject>())
            {
                TiendanubeProductoMapa? mapa = Producto(p);
                if (mapa is not null) nuevo.Productos[mapa.Id] = mapa;
            }
            avance?.Invoke(nuevo.Productos.Count);
            // A short page means it was the last one, which saves a request. If the total is an
            // exact multiple of 200, the next page comes back empty and the check above ends the
            // loop.
            if (productos.Count < 200) break;
        }

        nuevo.Categorias = await CategoriasAsync(api, ct);
        // Local time, unlike the UTC used for the own-change marks. The two must not be compared
        // with each other.
        nuevo.LeidaEl = DateTime.Now;
        nuevo.TiendaId = conexion.TiendaId;

        // Se guarda antes de devolver, en memoria y en disco.
        await GuardarAsync(alias, nuevo, ct);
        return nuevo;
    }

    /// <summary>
    /// Trae un producto de la tienda y lo cambia en el mapa; si ya no está, lo quita.
    /// </summary>
    /// <param name="alias">La tienda del producto.</param>
    /// <param name="conexion">Para llamar a la API. No se guarda.</param>
    /// <param name="id">El producto a releer.</param>
    /// <returns>La entrada releída, o null si el producto ya no está en la tienda.</returns>
    public async Task<TiendanubeProductoMapa?> ReleerProductoAsync(
        string alias, TiendanubeConexion conexion, long id, CancellationToken ct = default)
    {
        TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);

        JsonNode? raiz = await api.LeerAsync($"products/{id}?fields={Campos}", ct);
        TiendanubeProductoMapa? producto = raiz is JsonObject p ? Producto(p) : null;

        // The API call happens outside the per-store lock, so it does not hold up other changes.
        // If the product no longer comes back as an object, its entry is removed.
        await CambiarAsync(alias, m =>
        {
            if (producto is null) m.Productos.Remove(id);
            else m.Productos[id] = producto;
        }, ct);

        return producto;
    }

    /// <summary>
    /// Si los dos productos son iguales sin contar <c>Actualizado</c>, que avanza con
    /// <i>toda</i> escritura del producto.
    /// </summary>
    public static bool Igual(TiendanubeProductoMapa antes, TiendanubeProductoMapa nuevo)
        => JsonNode.DeepEquals(Hecho(antes), Hecho(nuevo));

    // El producto como nodo, sin la marca de actualización.
    internal static JsonNode? Hecho(TiendanubeProductoMapa p)
        => JsonSerializer.SerializeToNode(p) is JsonObject o
            ? (o.Remove(nameof(TiendanubeProductoMapa.Actualizado)), o).o : null;

    /// <summary>
    /// Anota la ventana en la que las escrituras a esta agrupación son uno mismo y el reflejo no
    /// es más que uno mismo repitiéndose. Quien llama puede extenderla; si no, vale
    /// <see cref="VentanaPropios"/>.
    /// </summary>
    public void MarcarPropio(string alias, string clave, TimeSpan? ventana = null)
    {
        DateTime ahora = DateTime.UtcNow;
        // A later mark for the same store and key replaces the earlier one, so its window starts
        // again from now. Example: a mark at 10:00 with the default window lasts until 10:02.
        _propios[alias + "|" + clave] = ahora + (ventana ?? VentanaPropios);

        // Lo que vence no vuelve, pero tampoco se va solo: barrido despacito.
        if (_propios.Count > 2000)
            foreach (string vencida in _propios.Where(p => p.Value < ahora).Select(p => p.Key).ToList())
                _propios.TryRemove(vencida, out _);
    }

    /// <summary>Si lo anotado acá, dentro de la ventana y para esa tienda, es uno mismo.</summary>
    public bool EsPropio(string alias, string clave)
        => _propios.TryGetValue(alias + "|" + clave, out DateTime hasta) && hasta > DateTime.UtcNow;

    /// <summary>Anota un producto entero, con el que para esa fecha estaba en la tienda.</summary>
    public Task AnotarAsync(string alias, JsonObject nodo, CancellationToken ct = default)
    {
        TiendanubeProductoMapa? producto = Producto(nodo);
        return producto is null ? Task.CompletedTask
                                : CambiarAsync(alias, m => m.Productos[producto.Id] = producto, ct);
    }

    // ------------------------------------------------------- categorías movibles

    /// <summary>
    /// Relee las categorías de una tienda y las reemplaza en el mapa, sin tocar los productos.
    /// </summary>
    public async Task ReleerCategoriasAsync(
        string alias, TiendanubeConexion conexion, CancellationToken ct = default)
    {
        TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);
        Dictionary<long, TiendanubeCategoriaMapa> categorias = await CategoriasAsync(api, ct);

        // The categories are read outside the lock and assigned whole. Products are not touched.
        await CambiarAsync(alias, m => m.Categorias = categorias, ct);
    }

    // El listado de la tienda, con su padre, de a una página.
    private static async Task<Dictionary<long, TiendanubeCategoriaMapa>> CategoriasAsync(
        TiendanubeApiTienda api, CancellationToken ct)
    {
        Dictionary<long, TiendanubeCategoriaMapa> categorias = [];
        for (int pagina = 1; ; pagina++)
        {
            JsonNode? raiz = await api.LeerAsync(
                $"categories?per_page=200&page={pagina}&fields=id,name,parent", ct);
            if (raiz is not JsonArray lista || lista.Count == 0) break;

            foreach (JsonObject c in lista.OfType<JsonObject>())
            {
                if (!long.TryParse(TiendanubeApp.Texto(c["id"]), out long id)) continue;
                // A missing or unreadable parent leaves Padre at 0, which is taken as no parent.
                _ = long.TryParse(TiendanubeApp.Texto(c["parent"]), out long padre);
                categorias[id] = new TiendanubeCategoriaMapa(
                    Nombre: TiendanubeAvisos.Nombre(c["name"]) ?? $"Categoría {id}",
                    Padre: padre);
            }
            if (lista.Count < 200) break;
        }
        return categorias;
    }

    // --------------------------------------------------- disparo en vivo

    /// <summary>Quita un producto del mapa de la tienda.</summary>
    public Task QuitarAsync(string alias, long id, CancellationToken ct = default)
        => CambiarAsync(alias, m => m.Productos.Remove(id), ct);

    /// <summary>
    /// Aplica un cambio al mapa de una tienda, de a uno a la vez, y lo graba.
    /// </summary>
    public async Task CambiarAsync(string alias, Action<TiendanubeMapaTienda> cambio, CancellationToken ct = default)
    {
        // The same semaphore as GuardarAsync, one per store. A change and a full save are applied
        // one after the other and never write the file at the same time.
        SemaphoreSlim candado = _candados.GetOrAdd(alias, _ => new(1, 1));
        await candado.WaitAsync(ct);
        try
        {
            // The change applies to a copy that then replaces the one held in memory, so code
            // reading the previous map without the lock never sees it half changed.
            TiendanubeMapaTienda actual = Leer(alias);
            TiendanubeMapaTienda mapa = new()
            {
                TiendaId = actual.TiendaId,
                LeidaEl = actual.LeidaEl,
                Productos = new(actual.Productos),
                Categorias = new(actual.Categorias)
            };
            cambio(mapa);
            _enMemoria[alias] = mapa;

            await GrabarAsync(alias, mapa);
        }
        finally { candado.Release(); }
    }

    /// <summary>Olvida lo que se tenía de una tienda, para que la próxima lectura parta de cero.</summary>
    public void Borrar(string alias)
    {
        // Memory is dropped first, so that the next Leer finds no file and starts from empty. If a
        // change is being written at the same moment, it can bring the file back.
        _enMemoria.TryRemove(alias, out _);
        // An IOException is ignored, and File.Delete does not fail when the file does not exist.
        try { File.Delete(Archivo(alias)); } catch (IOException) { }
    }

    // ------------------------------------------------------------ cómo se guarda

    private async Task GuardarAsync(string alias, TiendanubeMapaTienda mapa, CancellationToken ct)
    {
        SemaphoreSlim candado = _candados.GetOrAdd(alias, _ => new(1, 1));
        await candado.WaitAsync(ct);
        try
        {
            // The memory is replaced before the file is written. If writing fails, memory keeps
            // the new map and disk keeps the old one.
            _enMemoria[alias] = mapa;
            await GrabarAsync(alias, mapa);
        }
        finally { candado.Release(); }
    }

    private async Task GrabarAsync(string alias, TiendanubeMapaTienda mapa)
    {
        Directory.CreateDirectory(_raiz);

        string archivo = Archivo(alias);
        // Writing to a temporary file and then moving it means a crash never leaves a half-written
        // JSON where CargarDeDisco will read it.
        string temporal = archivo + ".tmp";
        await File.WriteAllTextAsync(temporal, JsonSerializer.Serialize(mapa, Json));
        File.Move(temporal, archivo, overwrite: true);
    }

    private TiendanubeMapaTienda CargarDeDisco(string alias)
    {
        string archivo = Archivo(alias);

        try
        {
            // A missing file, or JSON that deserializes to null, gives an empty map. The method
            // never returns null, which is what Leer relies on.
            return !File.Exists(archivo)
                ? new TiendanubeMapaTienda()
                : JsonSerializer.Deserialize<TiendanubeMapaTienda>(File.ReadAllText(archivo), Json)
               ?? new TiendanubeMapaTienda();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            MyLogger.logger.Warning(ex, "Tiendanube: el mapa de {Alias} no se pudo leer; se vuelve a armar leyendo la tienda", alias);
            return new TiendanubeMapaTienda();
        }
    }

    private string Archivo(string alias)
        => Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(alias) + ".json");

    // --------------------------------------------------------------- pasarlo a mano

    /// <summary>
    /// El producto como lo devuelve la API pasado a lo que el mapa guarda, o null si no trae id.
    /// </summary>
    public static TiendanubeProductoMapa? Producto(JsonObject p)
    {
        if (!long.TryParse(TiendanubeApp.Texto(p["id"]), out long id)) return null;

        JsonArray? imagenes = p["images"] as JsonArray;
        return new TiendanubeProductoMapa
        {
            Id = id,
            Nombre = TiendanubeAvisos.Nombre(p["name"]) ?? $"Producto {id}",
            Url = TiendanubeApp.Texto(p["canonical_url"]),
            Visibilidad = TiendanubeApp.Texto(p["visibility"]) ?? "visible",
            Marca = TiendanubeApp.Texto(p["brand"]),
            Atributos = (p["attributes"] as JsonArray)?
                        .Select(a => TiendanubeAvisos.Nombre(a) ?? string.Empty).ToList() ?? [],
            Categorias = (p["categories"] as JsonArray)?
                             .Select(c => long.TryParse(
                                 TiendanubeApp.Texto(c is JsonObject o ? o["id"] : c), out long cid)
                                 ? cid : 0)
                             .Where(c => c > 0).ToList() ?? [],
            Fotos = imagenes?.Count ?? 0,
            Foto = imagenes?.OfType<JsonObject>()
                           .OrderBy(f => int.TryParse(TiendanubeApp.Texto(f["position"]), out int n) ? n : 99)
                           .Select(f => TiendanubeApp.Texto(f["src"])).FirstOrDefault(),
            EnvioGratis = TiendanubeApp.Texto(p["free_shipping"]) == "true",
            Etiquetas = TiendanubeApp.Texto(p["tags"]),
            Variantes = (p["variants"] as JsonArray)?.OfType<JsonObject>()
                                  .Select(Variante).OfType<TiendanubeVarianteMapa>().ToList() ?? [],
            Actualizado = DateTime.TryParse(TiendanubeApp.Texto(p["updated_at"]), CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out DateTime f) ? f : null
        };
    }

    /// <summary>Una variante, o null si la tienda no devuelve su id.</summary>
    public static TiendanubeVarianteMapa? Variante(JsonObject v)
    {
        if (!long.TryParse(TiendanubeApp.Texto(v["id"]), out long id)) return null;

        Dictionary<string, int?> porUbicacion = [];

        foreach (JsonObject nivel in (v["inventory_levels"] as JsonArray)?.OfType<JsonObject>()
                                     ?? Enumerable.Empty<JsonObject>())
        {
            string? ubicacion = TiendanubeApp.Texto(nivel["location_id"]);
            // A location with an empty id is skipped. If the same location appears twice, the last
            // value is kept.
            if (ubicacion is not null && ubicacion.Length > 0)
                porUbicacion[ubicacion] = Entero(nivel["stock"]);
        }

        return new TiendanubeVarianteMapa
        {
            Id = id,
            Sku = TiendanubeApp.Texto(v["sku"]) is { Length: > 0 } s ? s.Trim() : null,
            Valores = (v["values"] as JsonArray)?.Select(x => TiendanubeAvisos.Nombre(x) ?? string.Empty).ToList() ?? [],
            Precio = Numero(v["price"]),
            Promocional = Numero(v["promotional_price"]),
            Stock = Entero(v["stock"]),
            PorUbicacion = porUbicacion,
            Visible = TiendanubeApp.Texto(v["visible"]) != "false",
            Peso = Numero(v["weight"]),
            CodigoBarras = TiendanubeApp.Texto(v["barcode"])
        };
    }

    /// <summary>Un número de la API: con punto, y con o sin cifras según la variante.</summary>
    public static decimal? Numero(JsonNode? nodo)
        => decimal.TryParse(TiendanubeApp.Texto(nodo), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n)
            ? n : null;

    /// <summary>Un número entero de la API; el stock puede venir null, vacío o con decimales.</summary>
    public static int? Entero(JsonNode? nodo)
        => Numero(nodo) is { } n ? (int)n : null;
}
