using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Microsoft.Extensions.Configuration;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Centralita de los avisos de Tiendanube para las tiendas que no pueden recibirlos directamente: por cada comercio
/// guarda un buzón con sus avisos, numerados, y espera a que vengan a recogerlos.
/// </summary>
public sealed class TiendanubeCentral
{
    IConfiguration _configuracion;

    public TiendanubeCentral(IConfiguration configuration) => _configuracion = configuration;

    /// <summary>Dirección de la centralita cuando la configuración no indica otra.</summary>
    public const string UrlDeSabio = "https://central.sabio.example";

    /// <summary>Dónde deja cada comercio lo que Tiendanube envía.</summary>
    public const string RutaBuzon = "webhooks/tiendanube/buzon";

    /// <summary>Ruta con la que se comprueba que una dirección llega a este Sabio.</summary>
    public const string RutaHola = "webhooks/tiendanube/hola";

    static readonly TimeSpan Guarda = TimeSpan.FromDays(7);
    const int TopeBuzon = 20000;
    static readonly TimeSpan VidaPrueba = TimeSpan.FromMinutes(2);
    const int TopePruebas = 12;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string _buzones = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "buzon");
    readonly string _central = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "central");
    readonly object _lock = new();
    readonly ConcurrentDictionary<string, long> _ultimos = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, TaskCompletionSource> _esperas = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, DateTime> _pruebas = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, (DateTime Desde, int Conteo)> _probadores = new(StringComparer.Ordinal);

    /// <summary>Cliente de las pruebas: no sigue redirecciones y sólo se conecta a direcciones públicas.</summary>
    static readonly HttpClient Probador = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectCallback = async (contexto, ct) =>
        {
            var direcciones = await Dns.GetHostAddressesAsync(contexto.DnsEndPoint.Host, ct);
            // Every resolved address must be public, not just the one used, so a name that also
            // resolves to a private address is refused outright. Zero addresses is refused too,
            // since there would be nothing to check.
            if (direcciones.Length == 0 || direcciones.Any(ip => !Publica(ip)))
                throw new HttpRequestException("La dirección no es pública.");

            var socket = new Socket(direcciones[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // The connection goes to the address that was just checked, not to a fresh lookup
                // of the name, so the address tested and the address reached are the same.
                await socket.ConnectAsync(new IPEndPoint(direcciones[0], contexto.DnsEndPoint.Port), ct);
                return new NetworkStream(socket, true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    })
    {
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 1024
    };

    /// <summary>
    /// Dirección de la centralita: la de la configuración o, si no hay, <see cref="UrlDeSabio"/>.
    /// </summary>
    public string Url
    {
        get
        {
            var eso = _configuracion["Settings:Tiendanube:UrlCentral"]?.Trim();
            // A trailing slash is removed so that the paths built after it do not end up with a
            // double slash.
            return (eso is { Length: > 0 } ? eso : UrlDeSabio).TrimEnd('/');
        }
    }

    /// <summary>Si la configuración manda los avisos por la centralita.</summary>
    public bool Forzada => bool.TryParse(_configuracion["Settings:Tiendanube:AvisosPorLaCentral"], out var eso) && eso;

    /// <summary>Si la dirección es <b>nuestra</b>: la central no se llama a sí misma.</summary>
    public bool EsLaCentral(string estaApi) =>
        Uri.TryCreate(estaApi, UriKind.Absolute, out var otra) &&
        Uri.TryCreate(Url, UriKind.Absolute, out var nuestra) &&
        string.Equals(otra.Authority, nuestra.Authority, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El buzón de la tienda, que nace la primera vez que preguntan por él o cuando el guardado no se puede leer.
    /// </summary>
    public TiendanubeBuzon Buzon(string alias)
    {
        lock (_lock)
        {
            var archivo = ArchivoBuzon(alias);
            try
            {
                // A saved mailbox is reused only if its id has 32 characters. Otherwise, or if the
                // JSON cannot be read, a new id is written over it, and the old address stops
                // working.
                if (File.Exists(archivo) && JsonSerializer.Deserialize<TiendanubeBuzon>(File.ReadAllText(archivo), Json) is { Id.Length: 32 } mio)
                    return mio;
            }
            catch (JsonException) { }

            var nuevo = new TiendanubeBuzon { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
            Escribir(archivo, nuevo);
            return nuevo;
        }
    }

    public string DireccionBuzon(string alias) => $"{Url}/{RutaBuzon}/{Buzon(alias).Id}";

    /// <summary>Si los avisos de este comercio van por la centralita.</summary>
    public bool PorLaCentral(string alias) =>
        File.Exists(ArchivoBuzon(alias)) && Buzon(alias).PorLaCentral;

    /// <summary>Anota si los avisos del comercio van por la centralita.</summary>
    public void Elegir(string alias, bool porLaCentral) => Cambiar(alias, b => b.PorLaCentral = porLaCentral);

    /// <summary>Anota hasta dónde se ha recibido, sin retroceder nunca.</summary>
    public void Recibido(string alias, long numero) => Cambiar(alias, b => b.Desde = Math.Max(b.Desde, numero));

    /// <summary>El sabio se ha reiniciado y ha perdido los números: vuelve a por los suyos.</summary>
    public void Reiniciado(string alias) => Cambiar(alias, b => b.Desde = 0);

    /// <summary>Borra el buzón del comercio.</summary>
    public void Olvidar(string alias)
    {
        lock (_lock)
            try { File.Delete(ArchivoBuzon(alias)); }
            catch (IOException eso) { MyLogger.logger.Warning($"Tiendanube: no se pudo borrar el buzón de {alias}: {eso.Message}"); }
    }

    /// <summary>Los comercios cuyos avisos van por la centralita.</summary>
    public IEnumerable<string> PorLaCentralTodas()
    {
        if (!Directory.Exists(_buzones)) return [];
        return [.. Directory.GetFiles(_buzones, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>().Where(PorLaCentral)];
    }

    /// <summary>
    /// Pregunta a la centralita si alcanza a una dirección, con una prueba que sólo vale un rato.
    /// Nulo, si no hemos podido saberlo.
    /// </summary>
    public async Task<bool?> AlcanzaAsync(HttpClient http, string estaApi, CancellationToken ct)
    {
        var prueba = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The test value is registered before the central is asked, because the central calls back
        // to the hello route while this request is still waiting.
        _pruebas[prueba] = DateTime.UtcNow + VidaPrueba;

        try
        {
            using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
            corte.CancelAfter(TimeSpan.FromSeconds(20));

            using var res = await http.PostAsJsonAsync($"{Url}/tiendanube/central/alcanza", new { url = estaApi, prueba }, corte.Token);
            if (!res.IsSuccessStatusCode) return null;
            var eso = await res.Content.ReadFromJsonAsync<JsonObject>(corte.Token);
            // A missing "alcanza" field gives null (unknown) rather than false.
            return eso?["alcanza"]?.GetValue<bool>();
        }
        catch (Exception eso) when (eso is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            MyLogger.logger.Warning($"Tiendanube: la central {Url} no contestó si alcanza a {estaApi}: {eso.Message}");
            return null;
        }
        finally { _pruebas.TryRemove(prueba, out _); }
    }

    /// <summary>
    /// Devuelve la prueba si es una de las nuestras y no ha caducado; si no, nulo.
    /// </summary>
    public string? Hola(string? prueba)
    {
        // Expired test values are purged on every hello, so the dictionary does not keep growing
        // with checks that never finished.
        foreach (var vieja in _pruebas.Where(p => p.Value < DateTime.UtcNow).Select(p => p.Key).ToList())
            _pruebas.TryRemove(vieja, out _);

        return prueba is not null && _pruebas.ContainsKey(prueba) ? prueba : null;
    }

    /// <summary>Los buzones se nombran así: 32 hexadecimales, sin más.</summary>
    public static bool BuzonValido(string? buzon) => buzon is { Length: 32 } && buzon.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Guarda un aviso en el buzón, con el cuerpo tal cual llegó y su firma, y despierta a quien lo espera.
    /// </summary>
    public void Guardar(string buzon, byte[] cuerpo, string firma)
    {
        var carpeta = Path.Combine(_central, buzon);

        TaskCompletionSource? gana;
        lock (_lock)
        {
            Directory.CreateDirectory(carpeta);
            // The number is taken and both files are written under the same lock, so two notices
            // to one mailbox never get the same number and "ultimo" never falls behind the files.
            var numero = Ultimo(buzon) + 1;

            // The number is padded to twelve digits so that file names sort ordinally in numeric
            // order, which pruning relies on. Example: notice 7 is "000000000007.aviso".
            File.WriteAllText(Path.Combine(carpeta, $"{numero:D12}.aviso"), JsonSerializer.Serialize(new JsonObject { ["c"] = Convert.ToBase64String(cuerpo), ["f"] = firma }, Json));
            // "ultimo" keeps the highest number handed out even after delivered notices are
            // deleted, so numbering never goes back to one when the folder is empty.
            File.WriteAllText(Path.Combine(carpeta, "ultimo"), numero.ToString(CultureInfo.InvariantCulture));
            _ultimos[buzon] = numero;

            Podar(carpeta);
        }

        // The waiter is removed before it is completed, so the next call to Esperar gets a new,
        // unfinished task and does not return at once on an old notice.
        if (_esperas.TryRemove(buzon, out gana)) gana.TrySetResult();
    }

    public long Ultimo(string buzon)
    {
        lock (_lock)
            return _ultimos.GetOrAdd(buzon, b =>
            {
                var carpeta = Path.Combine(_central, b);
                var guardado = File.Exists(Path.Combine(carpeta, "ultimo")) && long.TryParse(File.ReadAllText(Path.Combine(carpeta, "ultimo")).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var eso) ? eso : 0;
                // The larger of the saved counter and the highest file present is used, in case
                // one of the two is missing or behind. With neither present the mailbox starts at
                // 0, and the first notice is 1.
                return Math.Max(guardado, Numeros(carpeta).DefaultIfEmpty().Max());
            });
    }

    /// <summary>Hasta que llegue un aviso a <i>ese</i> buzón.</summary>
    public Task Esperar(string buzon) => _esperas.GetOrAdd(buzon, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    /// <summary>Los avisos que aún no han recogido: los posteriores a <paramref name="desde"/>, en orden.</summary>
    public List<(long Numero, string Cuerpo, string Firma)> Pendientes(string buzon, long desde)
    {
        var carpeta = Path.Combine(_central, buzon);
        var sacados = new List<(long, string, string)>();

        lock (_lock)
            foreach (var numero in Numeros(carpeta).Where(n => n > desde).Order())
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(Path.Combine(carpeta, $"{numero:D12}.aviso"))) is not JsonObject eso) continue;
                    if (eso["c"]?.GetValue<string>() is not { } cuerpo) continue;
                    if (eso["f"]?.GetValue<string>() is not { } firma) continue;
                    sacados.Add((numero, cuerpo, firma));
                }
                catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException)
                {
                    MyLogger.logger.Warning($"Tiendanube: la central no pudo leer el aviso {numero} de un buzón: {exception.Message}");
                }
        return sacados;
    }

    /// <summary>Borra los avisos ya recogidos, hasta <paramref name="hasta"/> incluido.</summary>
    public void Entregado(string buzon, long hasta)
    {
        var carpeta = Path.Combine(_central, buzon);
        lock (_lock)
            foreach (var numero in Numeros(carpeta).Where(n => n <= hasta))
                File.Delete(Path.Combine(carpeta, $"{numero:D12}.aviso"));
    }

    /// <summary>
    /// ¿Alcanza este Sabio a una dirección? Sólo prueba direcciones HTTPS con nombre, sin usuario ni consulta, y pide
    /// en <see cref="RutaHola"/> que le devuelvan la prueba. Cada origen tiene un tope de intentos.
    /// </summary>
    public async Task<bool> ProbarAsync(string url, string prueba, string origen, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var otro) ||
            otro.Scheme != Uri.UriSchemeHttps ||
            otro.HostNameType != UriHostNameType.Dns ||
            !otro.Host.Contains('.') ||
            !string.IsNullOrEmpty(otro.UserInfo) ||
            !string.IsNullOrEmpty(otro.Query) ||
            !BuzonValido(prueba)) return false;

        // Como mucho TopePruebas intentos por origen cada diez minutos.
        var ahora = DateTime.UtcNow;
        // The window starts with the first attempt from an origin and resets once more than ten
        // minutes have passed. Example: with a cap of 12, the thirteenth attempt inside the same
        // window returns false without any request.
        var intento = _probadores.AddOrUpdate(origen, _ => (ahora, 1),
                                                        (_, c) => ahora - c.Desde > TimeSpan.FromMinutes(10) ? (ahora, 1) : (c.Desde, c.Conteo + 1));
        // Refused attempts still count, so an origin past the cap keeps being refused until its
        // window expires.
        if (intento.Conteo > TopePruebas) return false;

        // Si hay demasiados orígenes anotados, se quitan los que llevan más de diez minutos.
        if (_probadores.Count > 5000)
            foreach (var viejo in _probadores.Where(p => ahora - p.Value.Desde > TimeSpan.FromMinutes(10)).Select(p => p.Key).ToList())
                _probadores.TryRemove(viejo, out _);

        try
        {
            // Only scheme, host, port and path of the given address are kept; the hello route and
            // the test value are appended after it. The reply counts only with a 200 and a body
            // equal to the test value after trimming.
            using var res = await Probador.GetAsync($"{otro.GetLeftPart(UriPartial.Path).TrimEnd('/')}/{RutaHola}?prueba={prueba}", ct);
            return res.StatusCode == HttpStatusCode.OK && (await res.Content.ReadAsStringAsync(ct)).Trim() == prueba;
        }
        catch (Exception eso) when (eso is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Si la IP, ya resuelta, es pública: ni local, ni privada, ni de enlace, ni de multidifusión.
    /// </summary>
    internal static bool Publica(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        // The IPv4-mapped form is unwrapped first, so private IPv4 ranges cannot slip through as
        // IPv6.
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return false;

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var o = ip.GetAddressBytes();
            // Refused ranges: 0/8, 10/8, 172.16/12, 192.168/16, 169.254/16, 100.64/10, and
            // everything from 224 upward.
            return o[0] != 10 && o[0] != 0 && o[0] < 224 &&
                   !(o[0] == 172 && o[1] is >= 16 and <= 31) &&
                   !(o[0] == 192 && o[1] == 168) &&
                   !(o[0] == 169 && o[1] == 254) &&
                   !(o[0] == 100 && o[1] is >= 64 and <= 127);
        }

        return !ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal && !ip.IsIPv6Multicast && !ip.IsIPv6UniqueLocal;
    }

    private static IEnumerable<long> Numeros(string carpeta) =>
        !Directory.Exists(carpeta) ? [] : Directory.GetFiles(carpeta, "*.aviso").Select(f => long.TryParse(Path.GetFileNameWithoutExtension(f), NumberStyles.None, CultureInfo.InvariantCulture, out var eso) ? eso : 0).Where(n => n > 0).ToList();

    /// <summary>Lo más viejo fuera: lo que pasa del tope del buzón y lo que lleva más de <see cref="Guarda"/> sin que nadie lo recoja.</summary>
    private static void Podar(string carpeta)
    {
        // Oldest first. Deleting stops at the first file that is neither over the cap nor older
        // than the retention period, so files are only removed from the old end.
        var archivos = Directory.GetFiles(carpeta, "*.aviso").Order(StringComparer.Ordinal).ToList();
        var hasta = DateTime.UtcNow - Guarda;
        var de_mas = archivos.Count - TopeBuzon;

        foreach (var archivo in archivos)
        {
            // Example: with 20003 files, the three oldest go regardless of age, and after that
            // only files older than seven days are deleted.
            if (de_mas <= 0 && File.GetLastWriteTimeUtc(archivo) >= hasta) break;
            File.Delete(archivo);
            de_mas--;
        }
    }

    private string ArchivoBuzon(string alias) => Path.Combine(_buzones, TiendanubeActividad.NombreSeguro(alias) + ".json");

    private void Cambiar(string alias, Action<TiendanubeBuzon> cambio)
    {
        lock (_lock)
        {
            // Buzon takes the same lock again. The C# lock is reentrant, so this does not
            // deadlock, and the read, change and write happen as one step.
            var buzon = Buzon(alias);
            cambio(buzon);
            Escribir(ArchivoBuzon(alias), buzon);
        }
    }

    private static void Escribir(string archivo, TiendanubeBuzon buzon)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(archivo)!);
        File.WriteAllText(archivo, JsonSerializer.Serialize(buzon, Json));
    }
}
