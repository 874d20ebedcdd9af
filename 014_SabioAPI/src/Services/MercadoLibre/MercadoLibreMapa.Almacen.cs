using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lo que se sabe de cada publicación de una cuenta de Mercado Libre, en el día.
///
/// Un archivo <c>{alias}.json</c> por cuenta, en la carpeta "mercadolibre/mapa" de
/// <c>FuncionesComunes.PUBLIC_PATH</c>, con una copia en memoria.
///
/// Lleva DOS marcas de tiempo distintas:
/// <c>LeidaEl</c> lo pone el Reemplazar — es cuándo se leyó la cuenta entera.
/// <c>UltimoEnvio</c> es cuándo se le mandó a Mercado Libre un precio o un stock de
/// esa publicación.
/// </summary>
public sealed class MercadoLibreMapa
{
    private readonly string _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "mercadolibre", "mapa");
    private readonly ConcurrentDictionary<string, MercadoLibreMapaCuenta> _cuentas = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The file is read only on the first access per alias; after that the in-memory copy is
    /// authoritative.
    /// </summary>
    public MercadoLibreMapaCuenta Leer(string alias, long vendedor)
    {
        var cuenta = _cuentas.GetOrAdd(alias, Cargar);

        // Si cambió el vendedor de la cuenta, no se muestran publicaciones del otro.
        if (cuenta.Vendedor != vendedor)
        {
            // A seller change discards the cached items but writes nothing; the old file is
            // replaced only by the next Grabar.
            cuenta = new MercadoLibreMapaCuenta { Vendedor = vendedor };
            _cuentas[alias] = cuenta;
        }

        return cuenta;
    }

    public MercadoLibreItemMapa? Item(string alias, long vendedor, string id)
        => Leer(alias, vendedor).Items.GetValueOrDefault(id);

    /// <summary>
    /// Lectura nueva de una cuenta. Conserva lo que ya había guardado de cada
    /// publicación (envíos, cargo y competencia) y descarta las que no vinieron.
    /// </summary>
    public void Reemplazar(string alias, long vendedor, IEnumerable<MercadoLibreItemMapa> items)
    {
        // Every mutation takes the per-alias lock so the in-memory copy and the file stay
        // consistent; Leer alone does not lock.
        lock (Lock(alias))
        {
            var anterior = Leer(alias, vendedor);
            // LeidaEl is set only here, so it marks the last full read of the account and not
            // single-item saves.
            var nueva = new MercadoLibreMapaCuenta { Vendedor = vendedor, LeidaEl = DateTime.Now };

            foreach (var item in items)
            {
                if (anterior.Items.TryGetValue(item.Id, out var viejo))
                {
                    // Sent price and last send are copied unconditionally, because a full read
                    // never carries them.
                    item.PrecioEnviado = viejo.PrecioEnviado;
                    item.UltimoEnvio = viejo.UltimoEnvio;
                    Conservar(item, viejo);
                }

                // Items missing from this read are not copied over, so listings that ended drop
                // out.
                nueva.Items[item.Id] = item;
            }

            _cuentas[alias] = nueva;
            Grabar(alias, nueva);
        }
    }

    /// <summary>Guarda una publicación puntual.</summary>
    public void Guardar(string alias, long vendedor, MercadoLibreItemMapa item)
    {
        lock (Lock(alias))
        {
            var cuenta = Leer(alias, vendedor);

            // Lo que la publicación nueva no trae (precio enviado, último envío, cargo
            // y competencia) se toma de la guardada.
            if (cuenta.Items.TryGetValue(item.Id, out var viejo))
            {
                // Unlike Reemplazar, values the caller did set win over the stored ones.
                item.PrecioEnviado ??= viejo.PrecioEnviado;
                item.UltimoEnvio ??= viejo.UltimoEnvio;
                Conservar(item, viejo);
            }

            cuenta.Items[item.Id] = item;
            Grabar(alias, cuenta);
        }
    }

    /// <summary>
    /// Pasa de la publicación guardada a la nueva el cargo, la competencia y el
    /// precio para ganar.
    /// </summary>
    private static void Conservar(MercadoLibreItemMapa item, MercadoLibreItemMapa viejo)
    {
        // El cargo se conserva solo si se calculó para el mismo precio, y junto con
        // ese precio.
        if (viejo.CargoDePrecio == item.Precio)
        {
            // A cargo belongs to the price it was calculated for; for example, a cargo calculated
            // at 1000 is dropped once the price becomes 1200.
            item.Cargo = viejo.Cargo;
            item.CargoDePrecio = viejo.CargoDePrecio;
        }

        item.Competencia ??= viejo.Competencia;
        item.PrecioParaGanar ??= viejo.PrecioParaGanar;
    }

    /// <summary>
    /// Anota sobre una publicación guardada el cargo, la competencia y el precio
    /// para ganar, para no pedirlos de nuevo.
    /// </summary>
    public void AnotarExtras(string alias, long vendedor, string id,
        decimal? cargo, decimal? cargoDePrecio, string? competencia, decimal? precioParaGanar)
    {
        lock (Lock(alias))
        {
            // El cargo y el precio para el que se calculó van juntos; sin
            // cargoDePrecio no se toca el cargo.
            var cuenta = Leer(alias, vendedor);
            if (!cuenta.Items.TryGetValue(id, out var item)) return;

            // Cargo and CargoDePrecio are written as a pair; a null cargo with a price clears the
            // stored cargo.
            if (cargoDePrecio is not null) { item.Cargo = cargo; item.CargoDePrecio = cargoDePrecio; }
            // The price to win is tied to the competition data and is replaced together with it,
            // even when it is null.
            if (competencia is not null) { item.Competencia = competencia; item.PrecioParaGanar = precioParaGanar; }

            Grabar(alias, cuenta);
        }
    }

    /// <summary>
    /// Anota lo que se le mandó a Mercado Libre, para que el listado lo muestre
    /// sin esperar a la próxima lectura.
    /// </summary>
    public void AnotarEnvio(string alias, long vendedor, string id, decimal? precio, int? stock)
    {
        lock (Lock(alias))
        {
            var cuenta = Leer(alias, vendedor);
            if (!cuenta.Items.TryGetValue(id, out var item)) return;

            // Precio is also updated so the list shows the sent value before the next read
            // confirms it.
            if (precio is not null) { item.PrecioEnviado = precio; item.Precio = precio; }
            // Con variantes el stock de la publicación es la suma de las variantes y no se toca.
            if (stock is not null && item.Variantes.Count == 0) item.Stock = stock.Value;

            // The timestamp is set even when both price and stock are null.
            item.UltimoEnvio = DateTime.Now;
            Grabar(alias, cuenta);
        }
    }

    /// <summary>
    /// Arma la publicación del mapa a partir del item de la API de Mercado Libre,
    /// con sus variantes. Si tiene variantes, el stock es la suma de ellas.
    /// </summary>
    public static MercadoLibreItemMapa DesdeItem(JsonNode item)
    {
        var variaciones = item["variations"] as JsonArray;
        // Tags are compared without regard to case; a missing array gives an empty set.
        var etiquetas = (item["tags"] as JsonArray)?.Select(MercadoLibreApp.Texto).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? [];

        var resultado = new MercadoLibreItemMapa
        {
            Id = MercadoLibreApp.Texto(item["id"]) ?? string.Empty,
            Titulo = MercadoLibreApp.Texto(item["title"]) ?? string.Empty,
            Estado = MercadoLibreApp.Texto(item["status"]) ?? string.Empty,
            SubEstados = (item["sub_status"] as JsonArray)
                ?.Select(MercadoLibreApp.Texto).OfType<string>().ToList() ?? [],
            Precio = MercadoLibreApp.Numero(item["price"]),
            PrecioOriginal = MercadoLibreApp.Numero(item["original_price"]),
            Campanias = (item["deal_ids"] as JsonArray)
                ?.Select(MercadoLibreApp.Texto).OfType<string>().ToList() ?? [],
            Stock = (int)(MercadoLibreApp.Numero(item["available_quantity"]) ?? 0),
            Vendidas = (int)(MercadoLibreApp.Numero(item["sold_quantity"]) ?? 0),
            Sku = Sku(item),
            Gtin = Atributo(item["attributes"], "GTIN"),
            Categoria = MercadoLibreApp.Texto(item["category_id"]),
            Tipo = MercadoLibreApp.Texto(item["listing_type_id"]),
            Logistica = MercadoLibreApp.Texto(item["shipping"]?["logistic_type"]),
            EnvioGratis = (item["shipping"]?["free_shipping"] as JsonValue)?.TryGetValue<bool>(out var fs) == true && fs,
            Catalogo = (item["catalog_listing"] as JsonValue)?.TryGetValue<bool>(out var cat) == true && cat,

            // Stock compartido: la etiqueta user_product_listing o un family_name.
            UserProduct = etiquetas.Contains("user_product_listing")
                       || MercadoLibreApp.Texto(item["family_name"]) is not null,

            // family_id si lo hay; si no, family_name.
            Familia = MercadoLibreApp.Texto(item["family_id"]) ?? MercadoLibreApp.Texto(item["family_name"]),
            Foto = MercadoLibreApp.Texto(item["secure_thumbnail"]) ?? MercadoLibreApp.Texto(item["thumbnail"]),
            Link = MercadoLibreApp.Texto(item["permalink"])
        };

        // The API timestamp is read as UTC when it carries no zone, then shown in server local
        // time; a missing or unparsable value leaves it null.
        resultado.Actualizada = DateTime.TryParse(MercadoLibreApp.Texto(item["last_updated"]), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var fecha)
            ? fecha.ToLocalTime()
            : null;

        if (variaciones is not null && variaciones.Count > 0)
        {
            foreach (var nodo in variaciones)
            {
                if (nodo is null) continue;

                var combinacion = (nodo["attribute_combinations"] as JsonArray)
                    ?.Select(a => $"{MercadoLibreApp.Texto(a?["name"])}: {MercadoLibreApp.Texto(a?["value_name"])}").ToList() ?? [];

                resultado.Variantes.Add(new MercadoLibreVarianteMapa
                {
                    Id = long.TryParse(MercadoLibreApp.Texto(nodo["id"]), out var vid) ? vid : 0,
                    Combinacion = string.Join(" · ", combinacion),
                    Atributos = (nodo["attribute_combinations"] as JsonArray)?.Select(a => new MercadoLibreAtributoMapa
                    {
                        Atributo = MercadoLibreApp.Texto(a?["id"]),
                        Id = MercadoLibreApp.Texto(a?["value_id"]),
                        Valor = MercadoLibreApp.Texto(a?["value_name"])
                    }).ToList() ?? [],
                    Sku = Sku(nodo),
                    Gtin = Atributo(nodo["attributes"], "GTIN"),
                    Stock = (int)(MercadoLibreApp.Numero(nodo["available_quantity"]) ?? 0),
                    Precio = MercadoLibreApp.Numero(nodo["price"]),
                    Vendidas = (int)(MercadoLibreApp.Numero(nodo["sold_quantity"]) ?? 0)
                });
            }

            // With variants, the item's own available_quantity is replaced by the sum, for example
            // 3 + 0 + 5 = 8.
            resultado.Stock = resultado.Variantes.Sum(v => v.Stock);
        }

        return resultado;
    }

    /// <summary>
    /// El SKU es el atributo SELLER_SKU; si no trae valor, el campo
    /// seller_custom_field.
    /// </summary>
    public static string? Sku(JsonNode nodo)
        => Atributo(nodo["attributes"], "SELLER_SKU") is { Length: > 0 } sku ? sku.Trim()
            : MercadoLibreApp.Texto(nodo["seller_custom_field"])?.Trim() is { Length: > 0 } custom ? custom
            : null;

    /// <summary>value_name de un atributo, o null si no trae valor.</summary>
    public static string? Atributo(JsonNode? atributos, string id)
    {
        var lista = atributos as JsonArray;
        // A non-array node, a missing attribute or a blank value_name all yield null.
        JsonNode? atributo = atributos is JsonArray ? lista!.FirstOrDefault(a => string.Equals(MercadoLibreApp.Texto(a?["id"]), id, StringComparison.OrdinalIgnoreCase)) : null;
        return MercadoLibreApp.Texto(atributo?["value_name"])?.Trim() is { Length: > 0 } texto ? texto : null;
    }

    public void Borrar(string alias)
    {
        lock (Lock(alias))
        {
            _cuentas.TryRemove(alias, out _);
            var ruta = Archivo(alias);
            // Deleting the file under the lock keeps a concurrent Grabar from recreating it
            // halfway through.
            if (File.Exists(ruta)) File.Delete(ruta);
        }
    }

    private object Lock(string alias) => _locks.GetOrAdd(alias, _ => new object());

    /// <summary>
    /// The alias passes through NombreSeguro before it is used as a file name.
    /// </summary>
    private string Archivo(string alias) => Path.Combine(_raiz, MercadoLibreActividad.NombreSeguro(alias) + ".json");

    private MercadoLibreMapaCuenta Cargar(string alias)
    {
        try
        {
            var ruta = Archivo(alias);
            if (File.Exists(ruta))
                return JsonSerializer.Deserialize<MercadoLibreMapaCuenta>(File.ReadAllText(ruta), Json) ?? new MercadoLibreMapaCuenta();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A corrupt or unreadable file yields an empty account, so the next full read rebuilds
            // it.
            MyLogger.logger.Warning(ex, "Mercado Libre: no se pudo leer el mapa de publicaciones de {Alias}; se vuelve a leer la cuenta", alias);
        }

        return new MercadoLibreMapaCuenta();
    }

    private void Grabar(string alias, MercadoLibreMapaCuenta cuenta)
    {
        try
        {
            Directory.CreateDirectory(_raiz);

            var ruta = Archivo(alias);
            var tmp = ruta + ".tmp";
            // Writing to a temp file and then moving it means readers never see a half-written
            // file.
            File.WriteAllText(tmp, JsonSerializer.Serialize(cuenta, Json));
            File.Move(tmp, ruta, overwrite: true);
        }
        catch (IOException ex)
        {
            // Write errors are only logged; the in-memory copy still holds the change until the
            // process restarts.
            MyLogger.logger.Error(ex, "Mercado Libre: no se pudo grabar el mapa de publicaciones de {Alias}", alias);
        }
    }
}
