using IOFile = System.IO.File;

using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

using Comunes;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Pedido de anotar (o sacar) la cuenta de un negocio conectado en un servidor propio — el que
/// recibe la central.
/// </summary>
public sealed class MercadoLibreRegistroPedido
{
    /// <summary>El id del vendedor en Mercado Libre.</summary>
    public long Vendedor { get; set; }

    /// <summary>La dirección del servidor del que habla.</summary>
    public string Servidor { get; set; } = string.Empty;

    /// <summary>Un token de esa cuenta — es la prueba de que la pidió el dueño y no otro.</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Verdad cuando la conexión se quitó y el destino se saca de la lista.</summary>
    public bool Baja { get; set; }
}

/// <summary>
/// A dónde mandar los avisos de cada cuenta (PROYECTO ML §3.2): uno solo por cuenta, el de la
/// última conexión. Se guarda en un archivo JSON; los negocios en servidores propios se anotan a
/// través de la central (<see cref="AvisarCentralAsync"/>), que comprueba con un token que la
/// cuenta es de quien la pide.
/// </summary>
public sealed class MercadoLibreRegistro
{
    private readonly IHttpClientFactory _httpClients;
    private readonly MercadoLibreApp _app;
    private readonly string _archivo;
    private readonly object _lock;
    /// <summary>
    /// Loaded lazily by Destinos() and reused afterwards. It stays null until the first read and is
    /// only touched while holding _lock.
    /// </summary>
    private Dictionary<long, MercadoLibreDestino> _destinos;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public MercadoLibreRegistro(IHttpClientFactory httpClients, MercadoLibreApp app)
    {
        _httpClients = httpClients;
        _app = app;
        _archivo = Path.Combine(FuncionesComunes.PUBLIC_PATH, "mercadolibre", "vendedores.json");
        _lock = new object();
    }

    /// <summary>A dónde mandar los avisos de la cuenta, o <see langword="null"/> si nadie la anotó.</summary>
    public MercadoLibreDestino Destino(long vendedor)
    {
        lock (_lock)
            return Destinos().GetValueOrDefault(vendedor);
    }

    /// <summary>Los aliases locales que hay anotados.</summary>
    public List<string> Locales()
    {
        // Remote entries carry a null Alias, so OfType drops them. Duplicates are merged
        // case-insensitively, because several accounts can point to the same local business.
        lock (_lock)
            return [.. Destinos().Values.Select(d => d.Alias).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Anota la cuenta de un negocio de este mismo servidor (OAuth local).</summary>
    public void AnotarLocal(long vendedor, string alias)
        => Anotar(vendedor, new MercadoLibreDestino { Alias = alias.Trim().ToLowerInvariant(), Cuando = DateTime.Now });

    /// <summary>Anota la cuenta de un negocio en un servidor propio del usuario.</summary>
    public void AnotarRemoto(long vendedor, string servidor)
        => Anotar(vendedor, new MercadoLibreDestino { Servidor = servidor.TrimEnd('/'), Cuando = DateTime.Now });

    /// <summary>Saca la cuenta — solo si ese es su destino, así la baja de un negocio no tapa la de otro.</summary>
    public void Quitar(long vendedor, string alias = null, string servidor = null)
    {
        lock (_lock)
        {
            Dictionary<long, MercadoLibreDestino> destinos = Destinos();
            if (!destinos.TryGetValue(vendedor, out MercadoLibreDestino actual)) return;
            // A null filter means "don't check". A given alias is compared ignoring case, so
            // "Tienda" still matches a stored "tienda".
            if (alias is not null && !string.Equals(actual.Alias, alias, StringComparison.OrdinalIgnoreCase)) return;
            if (servidor is not null && !string.Equals(actual.Servidor, servidor.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return;

            // The entry is removed in memory first. If Grabar then fails, the account stays
            // unlisted for this session but comes back from the file on the next start.
            destinos.Remove(vendedor);
            Grabar(destinos);
        }
    }

    /// <summary>
    /// Le pide a la central anotar (o sacar) la cuenta a nombre de este negocio. Devuelve
    /// <see langword="null"/> cuando quedó anotada, y si no, el mensaje para mostrar.
    /// </summary>
    public async Task<string> AvisarCentralAsync(long vendedor, string servidor, string token, bool baja, CancellationToken ct = default)
    {
        var pedido = new MercadoLibreRegistroPedido { Vendedor = vendedor, Servidor = servidor, Token = token, Baja = baja };
        try
        {
            HttpClient http = _httpClients.CreateClient("mercadolibre");
            using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is linked to the caller's token, so either one cancels. A timeout shows
            // up as TaskCanceledException and lands in the catch below.
            corte.CancelAfter(TimeSpan.FromSeconds(15)); // sin esto, un cuelgue bloquearía el cierre de Sabio

            HttpResponseMessage respuesta = await http.PostAsJsonAsync($"{_app.Central}/mercadolibre/registro", pedido, corte.Token);
            using (respuesta)
            {
                // Returning null is the success signal; any string is a message for the user.
                if (respuesta.IsSuccessStatusCode) return null;

                MyLogger.logger.Warning($"Mercado Libre: la central no anotó la cuenta {vendedor} para {servidor} ({(int)respuesta.StatusCode}).");
                return "La central de Sabio no anotó la cuenta: los avisos de Mercado Libre pueden no llegar. Probá «Revisar avisos» en un rato.";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            MyLogger.logger.Warning(ex, "Mercado Libre: no se pudo hablar con la central para anotar la cuenta {Vendedor}", vendedor);
            return "No se pudo hablar con la central de Sabio: los avisos de Mercado Libre pueden no llegar. Probá «Revisar avisos» en un rato.";
        }
    }

    /// <summary>Recibe el pedido de un negocio en un servidor propio (<c>POST</c> en la central).</summary>
    public async Task<string> RecibirDeServidorAsync(MercadoLibreRegistroPedido pedido, CancellationToken ct = default)
    {
        // Checked before any network call. It must be an absolute https address, not loopback,
        // with no user:password part, and the token can't be blank.
        if (!Uri.TryCreate(pedido.Servidor, UriKind.Absolute, out Uri servidor) || servidor.Scheme != Uri.UriSchemeHttps
            || servidor.IsLoopback || (!string.IsNullOrEmpty(servidor.UserInfo)) || string.IsNullOrWhiteSpace(pedido.Token))
            return "El servidor tiene que ser una dirección https pública.";
        if (await EsInternoAsync(servidor, ct))
            return "El servidor tiene que ser una dirección https pública.";

        // El dueño del token tiene que ser la cuenta que se va a anotar: así nadie anota la de otro.
        long dueño;
        try
        {
            // The token is only used to ask Mercado Libre whose account it is; it is never stored.
            JsonNode yo = await _app.Api(pedido.Token).LeerAsync("users/me", ct);
            if (!long.TryParse(MercadoLibreApp.Texto(yo?["id"]), out dueño))
                return "Mercado Libre no reconoció el token.";
        }
        catch (MercadoLibreApiException ex)
        {
            MyLogger.logger.Warning($"Mercado Libre: un servidor ({servidor}) pidió anotar la cuenta {pedido.Vendedor} con un token que no sirve ({ex.Estado}).");
            return "Mercado Libre no reconoció el token.";
        }

        // This stops someone from registering a server for an account their token doesn't belong
        // to.
        if (dueño != pedido.Vendedor) return "El token no es de esa cuenta.";

        string raiz = servidor.GetLeftPart(UriPartial.Path).TrimEnd('/'); // sin consulta ni fragmento
        // A removal only applies if this exact root is the current destination, so an old server
        // can't drop a newer connection.
        if (pedido.Baja) Quitar(dueño, servidor: raiz);
        else AnotarRemoto(dueño, raiz);

        return null;
    }

    private static async Task<bool> EsInternoAsync(Uri servidor, CancellationToken ct)
    {
        IPAddress[] direcciones;
        if (IPAddress.TryParse(servidor.DnsSafeHost, out IPAddress ip)) direcciones = [ip];
        else
        {
            try { direcciones = await Dns.GetHostAddressesAsync(servidor.DnsSafeHost, ct); }
            catch (SocketException) { return true; }
        }
        return direcciones.Length == 0 || direcciones.Any(ip => !Tiendanube.TiendanubeCentral.Publica(ip));
    }

    // ----- archivo: { "<vendedor>": { "alias": ..., "servidor": ..., "cuando": ... } } ------------

    private void Anotar(long vendedor, MercadoLibreDestino destino)
    {
        lock (_lock)
        {
            Dictionary<long, MercadoLibreDestino> destinos = Destinos();
            // It warns only when the destination actually changes. Registering the same one again
            // just refreshes Cuando and writes the file.
            if (destinos.TryGetValue(vendedor, out MercadoLibreDestino anterior)
                && (anterior.Alias != destino.Alias || anterior.Servidor != destino.Servidor))
            {
                // Dos negocios con una misma cuenta: los avisos van al último que la conectó, así que
                // uno de los dos se quedó sin recibir los suyos — avisarlo antes es mucho mejor que
                // dejarlos con stocks viejos sin saber por qué.
                MyLogger.logger.Warning($"Mercado Libre: la cuenta {vendedor} pasó de {anterior.Alias ?? anterior.Servidor} a {destino.Alias ?? destino.Servidor}: los avisos van al último que la conectó.");
            }
            destinos[vendedor] = destino;
            Grabar(destinos);
        }
    }

    private Dictionary<long, MercadoLibreDestino> Destinos()
    {
        // The file is read once per process; changes made to it from outside aren't seen
        // afterwards.
        if (_destinos is not null) return _destinos;

        try
        {
            // A missing file, or one holding the JSON literal null, both give an empty map.
            _destinos = IOFile.Exists(_archivo)
                ? JsonSerializer.Deserialize<Dictionary<long, MercadoLibreDestino>>(IOFile.ReadAllText(_archivo), Json) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Un archivo ilegible se arranca de cero y cada negocio se vuelve a anotar al revisar sus avisos.
            MyLogger.logger.Error(ex, "Mercado Libre: no se pudo leer el registro de cuentas; se arranca vacío (cada cuenta se vuelve a anotar al revisar los avisos)");
            // The empty map is cached so a broken file isn't reread on every call. The next Grabar
            // overwrites it.
            _destinos = [];
        }

        return _destinos;
    }

    private void Grabar(Dictionary<long, MercadoLibreDestino> destinos)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_archivo));
            // Writing to a temporary file and then moving it over the real one means an
            // interruption leaves the previous file whole, never half-written JSON.
            string temporal = _archivo + ".tmp";
            IOFile.WriteAllText(temporal, JsonSerializer.Serialize(destinos, Json));
            IOFile.Move(temporal, _archivo, true);
        }
        catch (IOException ex)
        {
            // Only logged. The in-memory map keeps the change, but it is lost on restart.
            MyLogger.logger.Error(ex, "Mercado Libre: no se pudo grabar el registro de cuentas");
        }
    }
}
