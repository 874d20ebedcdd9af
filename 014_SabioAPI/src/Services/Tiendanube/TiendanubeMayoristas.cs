using System.Globalization;
using System.Text.Json.Nodes;
using Comunes;
using QuataTia.DTOs.Tiendanube;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Las tablas mayoristas de la tienda: los precios se calculan contra una lista de Sabio, con el mismo
/// motor que las publicaciones, y la tienda aplica la tabla a los clientes de esa lista que ya tiene cargados.
/// </summary>
public sealed class TiendanubeMayoristas
{
    /// <summary>
    /// Las reglas de la conexión con la lista de la tabla y sin ofertas.
    /// </summary>
    public static TiendanubeReglasDTO ReglasDeLista(TiendanubeReglasDTO reglas, short lista)
        => new()
        {
            Lista = lista,
            Redondeo = reglas.Redondeo,
            Ofertas = false,
            Ubicaciones = reglas.Ubicaciones,
        };

    private ISabioDbContextFactory _dbFactory;
    private ISistemaConfigService _sistemaConfig;
    private TiendanubeApp _app;
    private TiendanubeConexiones _conexiones;
    private TiendanubeMapa _mapa;
    private TiendanubeCalculo _calculo;
    private TiendanubeActividad _actividad;
    private const int Lote = 200;

    public TiendanubeMayoristas(
        ISabioDbContextFactory dbFactory,
        ISistemaConfigService sistemaConfig,
        TiendanubeApp app,
        TiendanubeConexiones conexiones,
        TiendanubeMapa mapa,
        TiendanubeCalculo calculo,
        TiendanubeActividad actividad)
    {
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _app = app;
        _conexiones = conexiones;
        _mapa = mapa;
        _calculo = calculo;
        _actividad = actividad;
    }

    /// <summary>
    /// Una cuenta vigente de la lista, con el documento del gestor.
    /// </summary>
    /// <param name="Numero">La cuenta de Sabio, que une la tabla con el cliente de la tienda.</param>
    /// <param name="Nombre">Para mostrarla y para ordenar.</param>
    /// <param name="Cuit">El documento del gestor, donde la tienda espera el CUIT o DNI.</param>
    /// <param name="Mail">El mail de la cuenta de Sabio, por si la de la tienda es otra.</param>
    public sealed class CuentaMayorista
    {
        public int Numero { get; init; }
        public string Nombre { get; init; } = string.Empty;
        public string Cuit { get; init; }
        public string Mail { get; init; }
        public long? ClienteTienda { get; set; }
    }

    /// <summary>
    /// Las cuentas habilitadas de la lista: las que la tienen en su campo y las de la categoría de la lista vigente hoy.
    /// </summary>
    public static async Task<List<CuentaMayorista>> CuentasDeLaListaAsync(SabioDbContext.SabioDbContext db, short lista, int campo, CancellationToken ct)
    {
        // Local time, the same clock used for Valdes and Valhas, so a list valid today is found
        // regardless of server time zone handling.
        DateTime hoy = DateTime.Now;
        short? categoria = await db.Listaprecios.AsNoTracking()
            .Where(l => l.Numero == lista && (l.Valdes == null || l.Valdes <= hoy) && (l.Valhas == null || l.Valhas >= hoy))
            .Select(l => l.Catego)
            .FirstOrDefaultAsync(ct);

        // campo picks which account field holds the default list (from the order voucher's
        // config); any other value, including 0, finds no accounts by field.
        var porLista = campo switch
        {
            1 => db.Cuentas.AsNoTracking().Where(c => c.Tipo == 1 && c.Habili != true && c.Numer1 == lista),
            2 => db.Cuentas.AsNoTracking().Where(c => c.Tipo == 1 && c.Habili != true && c.Numer2 == lista),
            _ => db.Cuentas.AsNoTracking().Where(c => false),
        };

        // Accounts reach the list through its category only when the chosen field is empty, so an
        // account that names another list is not pulled in; with no field chosen, every account of
        // the category counts.
        IQueryable<CuentasModel> por_categoria = categoria is > 0
            ? campo switch
            {
                1 => db.Cuentas.AsNoTracking().Where(c => c.Tipo == 1 && c.Habili != true && c.Catego == categoria && (c.Numer1 == null || c.Numer1 == 0)),
                2 => db.Cuentas.AsNoTracking().Where(c => c.Tipo == 1 && c.Habili != true && c.Catego == categoria && (c.Numer2 == null || c.Numer2 == 0)),
                _ => db.Cuentas.AsNoTracking().Where(c => c.Tipo == 1 && c.Habili != true && c.Catego == categoria),
            }
            : db.Cuentas.AsNoTracking().Where(c => false);

        var vistas = await porLista
            .Select(c => new { c.Numero, c.Nombre, c.Cuit, c.Mail })
            .ToListAsync(ct);
        var heredadas = await por_categoria
            .Select(c => new { c.Numero, c.Nombre, c.Cuit, c.Mail })
            .ToListAsync(ct);

        // An account found both ways appears once; DistinctBy keeps the one found through the
        // field.
        return vistas.Concat(heredadas)
            .DistinctBy(c => c.Numero)
            .OrderBy(c => c.Nombre)
            .Select(c => new CuentaMayorista
            {
                Numero = (int)c.Numero,
                Nombre = c.Nombre.Trim(),
                Cuit = c.Cuit?.Trim(),
                Mail = c.Mail?.Trim(),
            })
            .ToList();
    }

    /// <summary>
    /// Cruza las cuentas de Sabio con los clientes de la tienda por documento, y por mail cuando no lo tienen.
    /// El documento en Sabio va en el campo Cuit, sea CUIT o DNI, y la tienda lo espera así.
    /// </summary>
    public static async Task CruzarConLaTiendaAsync(TiendanubeApiTienda api, List<CuentaMayorista> cuentas, CancellationToken ct)
    {
        const int paginas = 50;
        var porDocumento = new Dictionary<string, long>();
        var porMail = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // The store's customers are read in pages of Lote, at most 50 pages (10000 customers); a
        // short page means the last one was reached.
        for (int pagina = 1; pagina <= paginas; pagina++)
        {
            List<JsonObject> clientes = ((await api.LeerAsync($"customers?per_page={Lote}&page={pagina}", ct)) as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            foreach (JsonObject c in clientes)
            {
                if (!long.TryParse(TiendanubeApp.Texto(c["id"]), out long id))
                {
                    continue;
                }
                string documento = Digitos(TiendanubeApp.Texto(c["identification"]));
                // Fewer than 7 digits is not taken as a document, so empty or partial values never
                // match each other.
                if (documento is { Length: >= 7 })
                {
                    // TryAdd keeps the first store customer for a repeated document or mail; later
                    // duplicates are ignored.
                    porDocumento.TryAdd(documento, id);
                }
                string mail = TiendanubeApp.Texto(c["email"]);
                if (mail is { Length: > 3 })
                {
                    porMail.TryAdd(mail.Trim(), id);
                }
            }
            if (clientes.Count < Lote)
            {
                break;
            }
        }

        foreach (CuentaMayorista cuenta in cuentas)
        {
            string cuit = Digitos(cuenta.Cuit);
            // The CUIT is matched first whole; failing that, an 11-digit CUIT is retried as the 8
            // middle digits without leading zeros (e.g. 20123456783 gives 12345678), which is how
            // a DNI appears inside it; last, each address in the Sabio mail field, split on ';',
            // ',' or space, is tried against the store's e-mails.
            cuenta.ClienteTienda = cuit.Length >= 7 && porDocumento.TryGetValue(cuit, out long porCuit) ? porCuit
                : cuit.Length == 11 && porDocumento.TryGetValue(cuit.Substring(2, 8).TrimStart('0'), out long porDni) ? porDni
                : (cuenta.Mail ?? string.Empty).Split([';', ',', ' ']).Select(m => m.Trim()).FirstOrDefault(porMail.ContainsKey) is { } mail ? porMail[mail] : null;
        }
    }

    /// <summary>
    /// Pasa a la tienda los precios y los clientes de una tabla mayorista de la conexión.
    /// </summary>
    public async Task SincronizarAsync(string alias, string tablaId, CancellationToken ct)
    {
        TiendanubeConexion conexion = await _conexiones.LeerAsync(alias, ct);
        if (conexion == null)
        {
            return;
        }
        TiendanubeReglasDTO reglas = await _conexiones.LeerReglasAsync(alias, ct);
        TiendanubeMayoristaReglaDTO regla = reglas.Mayoristas.FirstOrDefault(m => m.TablaId == tablaId);
        if (regla == null)
        {
            return;
        }
        TiendanubeApiTienda api = _app.Api(conexion.TiendaId, conexion.Token);
        var nodo = await api.LeerAsync("products/price-tables/" + Uri.EscapeDataString(tablaId), ct);
        string nombre = TiendanubeApp.Texto(nodo?["name"]) ?? "Mayoristas";
        // The sync covers every SKU already mapped to the store; products not published have no
        // variant to price.
        Dictionary<string, (TiendanubeProductoMapa, TiendanubeVarianteMapa)> porSku = _mapa.Leer(alias).PorSku();
        _actividad.EmpezarTrabajo(alias, "Tabla mayorista «" + nombre + "»", porSku.Count);
        var progreso = (int hechos) => _actividad.AvanzarTrabajo(alias, hechos);
        int precios = 0;
        int clientes = 0;
        string problema = null;
        try
        {
            // Prices go first: if they fail, customers are not touched and the table keeps its
            // previous customers.
            precios = await PasarPreciosAsync(alias, api, reglas, regla, [.. porSku.Keys], progreso, ct);
            clientes = await PasarClientesAsync(alias, api, reglas, regla, ct);
            // The timestamp is written onto a fresh read of the rules, so a change saved while the
            // sync ran is not overwritten; if the table was removed meanwhile nothing is saved.
            regla.Actualizada = DateTime.Now;
            var guardada = await _conexiones.LeerReglasAsync(alias, ct);
            var fila = guardada.Mayoristas.FirstOrDefault(m => m.TablaId == tablaId);
            if (fila != null)
            {
                fila.Actualizada = regla.Actualizada;
                await _conexiones.GuardarReglasAsync(alias, guardada, ct);
            }
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or TiendanubeApiException)
        {
            // La tabla que no pasó queda en la pantalla para reintentar, no se pierde
            MyLogger.logger.Warning(error, "Tiendanube: no se pudo pasar la tabla mayorista {Tabla} de {Alias}", tablaId, alias);
            // Only network, cancellation and store errors are caught here; any other exception
            // propagates and the job is never marked finished.
            problema = "La tienda no aceptó los precios o los clientes. Se vuelve a intentar al grabar la tabla.";
        }
        _actividad.TerminarTrabajo(alias, problema ?? $"Tabla «{nombre}»: {precios} precios y {clientes} clientes.", problema != null);
        _actividad.Registrar(alias, new TiendanubeActividadDTO
        {
            Sentido = TiendanubeSentido.Salida,
            Resultado = problema == null ? TiendanubeResultado.Ok : TiendanubeResultado.Error,
            Que = "Tabla mayorista «" + nombre + "»",
            Detalle = problema ?? $"{precios} precios de la lista {regla.Lista} y {clientes} clientes aprobados.",
            QueHacer = problema == null ? null : "Abrí la tabla en Promociones y grabala de nuevo.",
            Evento = "promociones",
        });
    }

    /// <summary>
    /// Los precios de todas las tablas mayoristas, para cuando cambia un precio de lista o un producto nuevo.
    /// Cada tabla sale de su propia lista.
    /// </summary>
    public async Task ActualizarPreciosAsync(string alias, TiendanubeApiTienda api, TiendanubeReglasDTO reglas, IReadOnlyCollection<string> codigos, CancellationToken ct)
    {
        foreach (TiendanubeMayoristaReglaDTO regla in reglas.Mayoristas)
        {
            try
            {
                // A null progress callback, since this runs outside a tracked job.
                await PasarPreciosAsync(alias, api, reglas, regla, codigos, null, ct);
            }
            catch (TiendanubeApiException error) when (error.Definitivo)
            {
                MyLogger.logger.Warning(error, "Tiendanube: la tabla mayorista {Tabla} de {Alias} no aceptó los precios", regla.TablaId, alias);
            }
        }
    }

    private async Task<int> PasarPreciosAsync(string alias, TiendanubeApiTienda api, TiendanubeReglasDTO reglas, TiendanubeMayoristaReglaDTO regla, IReadOnlyCollection<string> codigos, Action<int> avance, CancellationToken ct)
    {
        Dictionary<string, (TiendanubeProductoMapa, TiendanubeVarianteMapa)> porSku = _mapa.Leer(alias).PorSku();
        var publicados = codigos.Where(porSku.ContainsKey).ToList();
        if (publicados.Count == 0)
        {
            return 0;
        }
        SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        Dictionary<string, TiendanubePublicable> calculados;
        await using (db)
        {
            calculados = await _calculo.CalcularAsync(db, ReglasDeLista(reglas, regla.Lista), publicados, ct);
        }
        // Products whose computed price is missing or zero are left out, so the table never
        // publishes a zero price.
        var lineas = publicados
            .Where(c => calculados.GetValueOrDefault(c)?.Precio is > 0)
            .Select(c => new
            {
                product_id = porSku[c].Item1.Id.ToString(CultureInfo.InvariantCulture),
                variant_id = porSku[c].Item2.Id.ToString(CultureInfo.InvariantCulture),
                promotional_price = "0.00",
                price = calculados[c].Precio.Value.ToString("0.00", CultureInfo.InvariantCulture),
            })
            .ToList();
        int hechos = 0;
        // En lotes de 200
        foreach (var lote in lineas.Chunk(Lote))
        {
            await api.CambiarAsync("products/price-tables/" + Uri.EscapeDataString(regla.TablaId) + "/product-variants", lote, ct);
            hechos += lote.Length;
            avance?.Invoke(hechos);
        }
        return hechos;
    }

    private async Task<int> PasarClientesAsync(string alias, TiendanubeApiTienda api, TiendanubeReglasDTO reglas, TiendanubeMayoristaReglaDTO regla, CancellationToken ct)
    {
        // Without an order voucher configured there is no field, so only accounts from the list's
        // category are found.
        int campoCuenta = string.IsNullOrWhiteSpace(reglas.ComprobantePedido)
            ? 0
            : (await _sistemaConfig.GetConfigComprobanteNoContableAsync(alias, reglas.ComprobantePedido)).CampoCtaParaListaPorDefecto;
        SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
        List<CuentaMayorista> cuentas;
        await using (db)
        {
            cuentas = await CuentasDeLaListaAsync(db, regla.Lista, campoCuenta, ct);
        }
        await CruzarConLaTiendaAsync(api, cuentas, ct);
        var conTienda = cuentas.Select(c => c.ClienteTienda).OfType<long>().Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
        if (conTienda.Count == 0)
        {
            return 0;
        }
        string ruta = "products/price-tables/" + Uri.EscapeDataString(regla.TablaId);
        // Solo se mandan a agregar los que no están ya: la tienda rechaza la tanda entera si uno de la lista ya está.
        var yaEstan = new HashSet<string>();
        // Up to 40 pages of 50, so only the first 2000 customers already in the table are seen; a
        // page shorter than 50 ends the reading early.
        for (int pagina = 1; pagina <= 40; pagina++)
        {
            List<JsonObject> archivo = ((await api.LeerAsync($"{ruta}/customers?per_page=50&page={pagina}", ct))?["price_table"]?["customers"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
            yaEstan.UnionWith(archivo.Select(c => TiendanubeApp.Texto(c["id"])).OfType<string>());
            if (archivo.Count < 50)
            {
                break;
            }
        }
        var nuevos = conTienda.Where(i => !yaEstan.Contains(i)).ToList();
        // El ingreso también rechaza toda la tanda si uno solo ya está o no existe: se le saca el que señala y se vuelve a mandar
        for (int intento = 0; nuevos.Count > 0 && intento < 3; intento++)
        {
            try
            {
                await api.CambiarAsync(ruta + "/customers", nuevos, ct);
                break;
            }
            catch (TiendanubeApiException error) when (error.Estado == 409)
            {
                // Only the customers named in the 409 body are dropped; if the body names none,
                // the same batch would fail again, so the error is rethrown instead of looping.
                var ocupados = Ocupados(error.Message);
                nuevos = nuevos.Where(n => !ocupados.Contains(n)).ToList();
                if (ocupados.Count == 0)
                {
                    throw;
                }
            }
        }
        // Approval covers those already in the table plus those just added, never the ones the
        // store rejected, since approving an unknown customer would fail the whole call.
        var aprobar = conTienda.Where(i => yaEstan.Contains(i) || nuevos.Contains(i)).ToList();
        if (aprobar.Count > 0)
        {
            await api.CrearAsync(ruta + "/approve-customers", aprobar, ct);
        }
        return aprobar.Count;
    }

    /// <summary>
    /// La tienda responde un solo mensaje largo listando a todos los que no pudo aceptar.
    /// </summary>
    private static HashSet<string> Ocupados(string mensaje)
    {
        // The store's message carries the JSON after some leading text; everything from the first
        // brace is parsed.
        int donde = mensaje.IndexOf('{');
        if (donde < 0)
        {
            return [];
        }
        try
        {
            JsonNode respuesta = JsonNode.Parse(mensaje[donde..]);
            return [.. ((respuesta?["errors"] as JsonArray)?.OfType<JsonObject>() ?? []).SelectMany(e => (e["customers"] as JsonArray)?.Select(TiendanubeApp.Texto).OfType<string>() ?? Enumerable.Empty<string>())];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Keeps digits only, so "20-12345678-3" and "20123456783" compare equal; null gives an empty
    /// string.
    /// </summary>
    private static string Digitos(string texto) => new([.. (texto ?? string.Empty).Where(char.IsDigit)]);
}
