using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Comunes;

using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Configuration
{
    /// <summary>
    /// Configuración remota: una API que no tiene puertos abiertos alcanza hacia afuera y se anuncia a una central,
    /// que es una API de Sabio que SI tiene una dirección pública. Cada una deja abierto un pedido largo y la central
    /// manda por ahí los pedidos que la gente hace desde Configuración o Actualización. La central no entra a la red
    /// del cliente: el cliente solo necesita poder salir a internet por el puerto 443.
    ///
    /// Es central la API que tiene configurada la empresa de Sabio (Settings:Empresas:{AliasSabio}).
    ///
    /// Un servidor nuevo no queda conectado solo: lo aprueban a mano, comprobando antes que la dirección de su API
    /// llega a él. La API guarda el hash de la llave, no la llave.
    ///
    /// Las colas y las esperas viven en memoria: los pedidos duran lo que dura la escucha. La lista de servidores
    /// anunciados se guarda en public/configuracion-remota/.
    /// </summary>
    public sealed class ConfiguracionRemotaCentral
    {
        /// <summary>
        /// La central por omisión: una API de Sabio con puertos abiertos, siempre en línea, a la que se anuncian las
        /// que no los tienen.
        /// </summary>
        public const string UrlDeSabio = "https://apierp.seldetia.com";
        public const string RutaCanal = "configuracion-remota/canal";
        public const string RutaIdentidad = "configuracion-remota/identidad";
        public const string ClienteComprobacion = "configuracion-remota-comprobacion";
        private const int TopeIdentidad = 65536;
        private const int TopeServidores = 500;
        private static readonly System.TimeSpan Escucha = System.TimeSpan.FromMinutes(10);
        /// <summary>
        /// The 25-second long poll is shorter than both the 50-second answer wait and the 90-second
        /// "recent" window, so a server that is polling always counts as online.
        /// </summary>
        private static readonly System.TimeSpan EsperaLarga = System.TimeSpan.FromSeconds(25);
        private static readonly System.TimeSpan EsperaRespuesta = System.TimeSpan.FromSeconds(50);
        private static readonly System.TimeSpan Reciente = System.TimeSpan.FromSeconds(90);
        private static readonly System.TimeSpan GuardarVisto = System.TimeSpan.FromMinutes(5);

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

        private readonly string _archivo = Path.Combine(FuncionesComunes.PUBLIC_PATH, "configuracion-remota", "servidores.json");
        private readonly object _lock = new();
        private Dictionary<string, ServidorRemoto>? _servidores;
        private DateTime _guardado;
        // Lo que Sabio manda a cada servidor y la señal de que hay algo esperándolo: el pedido espera sentado en el
        // anuncio del otro lado, y la señal despierta el pedido largo que ese servidor dejó abierto.
        private readonly ConcurrentDictionary<string, ConcurrentQueue<PedidoRemotoDTO>> _colas = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _senales = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, (string Servidor, TaskCompletionSource<RespuestaRemotaDTO> Espera)> _esperas = new(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, DateTime> _escuchar = new(StringComparer.Ordinal);
        private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
        private readonly IHttpClientFactory httpClients;

        public ConfiguracionRemotaCentral(Microsoft.Extensions.Configuration.IConfiguration configuration, IHttpClientFactory httpClients)
        {
            this.configuration = configuration;
            this.httpClients = httpClients;
        }

        public const string AliasSabio = "seldetia";

        /// <summary>
        /// A server is the central only when the Sabio company section exists in its configuration.
        /// </summary>
        public static bool EsCentral(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
            configuration.GetSection($"Settings:Empresas:{AliasSabio}").Exists();

        public string UrlCentral
        {
            get {
                string? url = configuration["Settings:ConfiguracionRemota:UrlCentral"]?.Trim();
                // A configured URL overrides the default one. The trailing slash is trimmed
                // because paths are appended with a leading "/".
                return (string.IsNullOrEmpty(url) ? UrlDeSabio : url).TrimEnd('/');
            }
        }

        public ServidoresRemotosDTO Listado()
        {
            if (!EsCentral(configuration))
            {
                return new ServidoresRemotosDTO { EsCentral = false };
            }

            // Servidores returns a plain Dictionary, so every access happens under _lock.
            lock (_lock)
            {
                return new ServidoresRemotosDTO
                {
                    EsCentral = true,
                    Servidores = Vigentes(DateTime.UtcNow).OrderByDescending(Rango).ThenBy(s => s.Nombre, StringComparer.OrdinalIgnoreCase).ToList(),
                };
            }
        }

        /// <summary>
        /// Los que siguen contando: aprobados, salvo los caídos y repetidos del sistema que anduvo mal (en línea gana
        /// a aprobado: donde está el sistema real, el repetido no sirve), y anunciados esta semana, salvo que un igual
        /// de nombre ya esté mejor. Lo que esté en el archivo más de una semana sin anunciarse es de una prueba
        /// olvidada o de un sistema que ya se fue.
        /// La lista se queda igual: sigue siendo del servidor, aparece en Sabio y se puede aprobar de nuevo.
        /// </summary>
        private List<ServidorRemotoDTO> Vigentes(DateTime ahora)
        {
            // Approved servers are always listed. Unapproved ones are listed only if they
            // announced within the last seven days.
            List<ServidorRemotoDTO> todos = Servidores().Values.Select(s => Dto(s, ahora)).Where(s => s.Aprobado || ahora - s.Visto < VigenciaAnuncio).ToList();
            // An offline server is hidden when another server that is online covers every one of
            // its company aliases. A server with no companies counts as covered whenever any other
            // server is online.
            return todos.Where(s => s.Conectado || !todos.Any(o => o.Id != s.Id && o.Conectado && s.Empresas.All(e => o.Empresas.Any(x => string.Equals(x.Alias, e.Alias, StringComparison.OrdinalIgnoreCase))))).ToList();
        }

        /// <summary>Orden de preferencia: uno prendido y aprobado es lo que hay que elegir.</summary>
        private static int Rango(ServidorRemotoDTO s) => (s.Conectado ? 2 : 0) + (s.Aprobado ? 1 : 0);

        /// <summary>
        /// Anunciado y escucha, las dos cosas por el mismo pedido: la API anuncia lo que tiene y de paso trae lo que
        /// Sabio le mande; y mientras trae lo que hay, deja el pedido abierto hasta que salga algo o se acabe el rato.
        /// 400 si la identidad o la llave no son válidas, 429 si ya hay demasiados servidores anunciados y 403 si la
        /// identidad ya está ocupada por otra llave.
        /// </summary>
        public async Task<(CanalRemotoDTO? Canal, int Estado)> CanalAsync(AnuncioRemotoDTO anuncio, string ip, CancellationToken ct)
        {
            if (!EsHexa(anuncio.Id, 32) || !EsHexa(anuncio.Llave, 64))
            {
                return (null, 400);
            }

            // Ids are lower-cased because the dictionaries compare ordinally, so "AB…" and "ab…"
            // would otherwise be two servers.
            string id = anuncio.Id.ToLowerInvariant();
            bool siguio;
            List<PedidoRemotoDTO> lote;

            lock (_lock)
            {
                Dictionary<string, ServidorRemoto> todos = Servidores();
                string hash = Hash(anuncio.Llave);
                DateTime ahora = DateTime.UtcNow;
                if (!todos.TryGetValue(id, out ServidorRemoto? servidor))
                {
                    // The cap applies only to new identities. Known ones keep announcing even when
                    // the list is full.
                    if (todos.Count >= TopeServidores)
                    {
                        return (null, 429);
                    }
                    // The first key that announces an identity owns it. Later announcements with a
                    // different key get 403.
                    servidor = new ServidorRemoto { Id = id, LlaveHash = hash, Alta = ahora };
                    todos[id] = servidor;
                }
                else if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(servidor.LlaveHash), Convert.FromHexString(hash)))
                {
                    return (null, 403);
                }

                // At most 50 companies are kept, with aliases cut to 60 and names to 120
                // characters, to bound what a single announcement can store.
                List<EmpresaRemotaDTO> empresas = anuncio.Empresas.Take(50).Select(e => new EmpresaRemotaDTO
                {
                    Alias = Cortar(e.Alias, 60),
                    Nombre = e.Nombre is null ? null : Cortar(e.Nombre, 120),
                }).ToList();
                // The first announcement (Visto still default) or any real change is saved at
                // once. Otherwise Visto alone is saved at most every five minutes, not on every
                // poll.
                bool cambio = servidor.Visto == default
                    || JsonSerializer.Serialize(servidor.Empresas, (JsonSerializerOptions?)null) != JsonSerializer.Serialize(empresas, (JsonSerializerOptions?)null)
                    || servidor.UrlPublica != anuncio.UrlPublica || servidor.Sistema != anuncio.Sistema
                    || servidor.Canal != anuncio.Canal || servidor.Ip != ip;
                servidor.Empresas = empresas;
                // UrlPublica is only what the server reports about itself. Routing and approval
                // use UrlVerificada, which only ConectarAsync sets.
                servidor.UrlPublica = anuncio.UrlPublica is null ? null : Cortar(anuncio.UrlPublica, 300);
                servidor.Sistema = Cortar(anuncio.Sistema, 40);
                servidor.Canal = anuncio.Canal is null ? null : Cortar(anuncio.Canal, 40);
                servidor.Ip = ip;
                servidor.Visto = ahora;
                if (cambio || ahora - _guardado > GuardarVisto)
                {
                    Guardar();
                }
            }

            // An answer completes a wait only when it comes from the same server the request was
            // queued for, so one server cannot answer another server's requests.
            foreach (RespuestaRemotaDTO respuesta in anuncio.Respuestas)
            {
                if (_esperas.TryRemove(respuesta.PedidoId, out var espera) && espera.Servidor == id)
                {
                    espera.Espera.TrySetResult(respuesta);
                }
            }

            siguio = Escuchando(id);
            // The announcement stays open only while someone asked this server something within
            // the listening window and nothing is queued yet. Otherwise it returns right away with
            // whatever is pending.
            if (siguio && (!_colas.TryGetValue(id, out ConcurrentQueue<PedidoRemotoDTO>? colaPrevia) || colaPrevia.IsEmpty))
            {
                // WaitAsync with a timeout returns false when the 25 seconds run out and does not
                // throw. A cancelled request is swallowed so the queue is still drained and
                // returned. Each queued request adds one count to the semaphore, so leftover
                // counts make a later wait return at once and the loop below finds the queue
                // empty.
                try { await Senal(id).WaitAsync(EsperaLarga, ct); }
                catch (OperationCanceledException) { }
            }

            lote = new List<PedidoRemotoDTO>();
            // The queue is drained completely, so a request is handed out in at most one
            // announcement. If that response is lost, the request is gone and its waiter times
            // out.
            if (_colas.TryGetValue(id, out ConcurrentQueue<PedidoRemotoDTO>? cola))
            {
                while (cola.TryDequeue(out PedidoRemotoDTO? pedido))
                {
                    lote.Add(pedido);
                }
            }
            // Escuchar is read again after the wait, so the client learns whether a request
            // arrived during the long poll and whether to keep polling.
            return (new CanalRemotoDTO { Pedidos = lote, Escuchar = Escuchando(id) }, 200);
        }

        /// <summary>
        /// Manda un pedido al servidor y espera lo que conteste, o hasta que se acabe el rato. 404 si no se anunció a
        /// esta central, 409 si todavía no la aprobaron, 504 si el servidor no contestó.
        /// Cambiar la dirección de la API de un servidor no va por acá: para eso hay ConectarAsync, que primero
        /// comprueba que la dirección llega a ESE servidor y no a otro.
        /// </summary>
        public async Task<(RespuestaRemotaDTO? Respuesta, string? Error, int Estado)> PedirAsync(string id, PedidoRemotoDTO pedido, CancellationToken ct)
        {
            id = (id ?? string.Empty).ToLowerInvariant();
            lock (_lock)
            {
                if (!Servidores().TryGetValue(id, out ServidorRemoto? servidor))
                {
                    return (null, "Ese servidor no se anunció a esta central.", 404);
                }
                if (!EstaConectado(servidor))
                {
                    return (null, "Ese servidor todavía no está conectado: cargá y comprobá la dirección de su API primero.", 409);
                }
                // A change to Settings:UrlPublicaApi is only let through when it sets exactly the
                // verified address. ConectarAsync relies on this: it verifies first and then sends
                // the same value through here.
                if (pedido.Cambios?.Cambios.Any(c => string.Equals(c.Clave?.Trim(), "Settings:UrlPublicaApi", StringComparison.OrdinalIgnoreCase)
                    && (c.Borrar || !MismaUrl(c.Valor, servidor.UrlVerificada))) is true)
                {
                    return (null, "La dirección de la API de este servidor se cambia con «Cambiar dirección», que comprueba que llega a él.", 409);
                }
            }

            pedido.Id = Guid.NewGuid().ToString("N");
            // Continuations run asynchronously, so TrySetResult inside CanalAsync's loop does not
            // run the caller of PedirAsync inline on that thread.
            TaskCompletionSource<RespuestaRemotaDTO> espera = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The wait is registered before the request is queued. An answer that arrives quickly
            // still finds its waiter.
            _esperas[pedido.Id] = (id, espera);
            // Each request extends the listening window to ten minutes from now. Announcements
            // arriving after that window return without waiting.
            _escuchar[id] = DateTime.UtcNow + Escucha;
            _colas.GetOrAdd(id, _ => new ConcurrentQueue<PedidoRemotoDTO>()).Enqueue(pedido);
            // This wakes the long poll this server has open, if any. Without a waiting poll, the
            // count remains and the next poll returns immediately.
            Senal(id).Release();

            try
            {
                // Fifty seconds covers at least one full 25-second poll cycle plus the server's
                // own processing. Cancellation through ct is not caught here and reaches the
                // caller.
                RespuestaRemotaDTO respuesta = await espera.Task.WaitAsync(EsperaRespuesta, ct);
                return (respuesta, null, 200);
            }
            catch (TimeoutException)
            {
                return (null, "El servidor no contestó: tiene que estar prendido, con salida a internet y en una versión que se anuncia a la central.", 504);
            }
            finally
            {
                // The wait is removed on every exit, so an answer that arrives late finds no entry
                // and is dropped.
                _esperas.TryRemove(pedido.Id, out _);
            }
        }

        public ServidorRemotoDTO? ServidorDe(string alias)
        {
            alias = (alias ?? string.Empty).Trim();
            if (alias.Length == 0 || !EsCentral(configuration))
            {
                return null;
            }
            lock (_lock)
            {
                DateTime ahora = DateTime.UtcNow;
                // Unlike the list, an approved server that has been silent for seven days is not
                // chosen for an alias.
                return Vigentes(ahora)
                    .Where(s => ahora - s.Visto < VigenciaAnuncio && s.Empresas.Any(e => string.Equals(e.Alias?.Trim(), alias, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(Rango).ThenByDescending(s => s.Visto)
                    .FirstOrDefault();
            }
        }

        private static string Nombre(ServidorRemoto s)
        {
            // Lo que Sabio lo conoce por: la dirección (se entiende) y, si no, las empresas que atiende. El código
            // corta el impasse cuando varios dicen lo mismo, y es siempre distinto.
            if (Uri.TryCreate(s.UrlVerificada, UriKind.Absolute, out Uri? url))
            {
                return url.Authority + url.AbsolutePath.TrimEnd('/');
            }
            List<string> empresas = s.Empresas.Select(e => e.Alias).OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();
            // For example, aliases "ana", "beto" and "caro" with id "1a2b3c…" give "ana y 2 más
            // (1a2b3c)".
            string nombre = empresas.Count switch { 0 => "Sin empresas", 1 => empresas[0], _ => $"{empresas[0]} y {empresas.Count - 1} más" };
            return $"{nombre} ({Codigo(s.Id)})";
        }

        private static string Codigo(string id)
        {
            // This is the first six characters of the id, used as a short code.
            return id[..Math.Min(6, id.Length)];
        }

        private static bool EstaConectado(ServidorRemoto s) => s.Aprobado && s.UrlVerificada is not null;

        /// <summary>
        /// Conecta un servidor: comprueba que la dirección sea de él (por una prueba que ni la central ni el operador
        /// pueden inventar) y recién entonces la aprueba: aprobarlo sin comprobar dejaría pasar una dirección ajena.
        /// De paso carga la dirección en la configuración del servidor (Settings:UrlPublicaApi) si todavía no la tiene.
        /// </summary>
        public async Task<ServidorConectadoDTO> ConectarAsync(string id, string? url, string usuario, CancellationToken ct)
        {
            id = (id ?? string.Empty).ToLowerInvariant();
            string? direccion = DireccionValida(url);
            if (direccion is null)
            {
                return Rechazo("Escribí la dirección completa de la API, con https://, por ejemplo https://api.empresa.com.", 400);
            }
            string llaveHash;
            lock (_lock)
            {
                if (!Servidores().TryGetValue(id, out ServidorRemoto? servidor))
                {
                    return Rechazo("Ese servidor no se anunció a esta central.", 404);
                }
                // The key hash is copied and the lock released before the network call, so
                // announcements are not blocked during the challenge.
                llaveHash = servidor.LlaveHash;
            }

            // 32 random bytes become a 64-character hex challenge, new on every attempt, so an old
            // proof cannot be replayed.
            string reto = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            (string? prueba, string motivo) = await PedirPruebaAsync(direccion, reto, ct);
            if (prueba is null)
            {
                return Rechazo(motivo, 409);
            }

            bool cargar;
            bool enLinea;
            lock (_lock)
            {
                Dictionary<string, ServidorRemoto> todos = Servidores();
                // The proof is an HMAC of the challenge keyed with the stored key hash. The server
                // that owns the key computes the same value with Prueba.
                if (!PruebaValida(llaveHash, reto, prueba))
                {
                    // El que sí prueba: que el operador sepa cuál es la dirección real y no adivine.
                    ServidorRemoto? otro = todos.Values.FirstOrDefault(s => PruebaValida(s.LlaveHash, reto, prueba));
                    return Rechazo(otro is null
                        ? "Esa dirección llega a otro servidor de Sabio, no a éste. Revisá cuál es la de esta API."
                        : $"Esa dirección no es de este servidor: llega a {Nombre(otro)}. Revisá cuál es la de esta API.", 409);
                }
                // The server is looked up again because Olvidar may have removed it while the
                // challenge was in flight.
                if (!todos.TryGetValue(id, out ServidorRemoto? servidor))
                {
                    return Rechazo("Ese servidor no se anunció a esta central.", 404);
                }
                // Un servidor conectado está manejado por un solo nombre: si la dirección quedara repetida, el
                // otro igual que se había conectado se desconecta.
                foreach (ServidorRemoto uno in todos.Values.Where(s => s.Id != id && MismaUrl(s.UrlVerificada, direccion)))
                {
                    uno.UrlVerificada = null;
                    uno.Aprobado = false;
                }
                servidor.UrlVerificada = direccion;
                servidor.Aprobado = true;
                servidor.AprobadoPor = usuario;
                Guardar();
                cargar = !MismaUrl(servidor.UrlPublica, direccion);
                // "In line" means an announcement within the last 90 seconds. Only then is it
                // worth sending the address to its configuration.
                enLinea = DateTime.UtcNow - servidor.Visto < Reciente;
            }

            return new ServidorConectadoDTO
            {
                Success = true,
                UrlVerificada = direccion,
                Aviso = cargar ? await CargarDireccionAsync(id, direccion, enLinea, usuario, ct) : null,
            };
        }

        private async Task<string?> CargarDireccionAsync(string id, string direccion, bool enLinea, string usuario, CancellationToken ct)
        {
            if (!enLinea)
            {
                return "Quedó conectado, pero la dirección no se cargó en su configuración: ahora no está en línea. Cuando vuelva, cargala con «Cambiar dirección».";
            }
            (RespuestaRemotaDTO? respuesta, string? motivo, _) = await PedirAsync(id, new PedidoRemotoDTO
            {
                Operacion = "grabar",
                Usuario = $"{usuario} desde la central",
                Cambios = new ConfiguracionGrabarDTO { Cambios = new List<ConfiguracionCambioDTO> { new ConfiguracionCambioDTO { Clave = "Settings:UrlPublicaApi", Valor = direccion } } },
            }, ct);
            if (respuesta is null)
            {
                return $"Quedó conectado, pero la dirección no se cargó en su configuración: {motivo}";
            }
            try
            {
                var grabado = JsonSerializer.Deserialize<ConfiguracionGrabadoDTO>(respuesta.Cuerpo, Json);
                return grabado?.Grabado == true ? null : $"Quedó conectado, pero la dirección no se cargó en su configuración: {grabado?.Error?.Detail ?? "el servidor no la grabó."}";
            }
            catch (JsonException) { return "Quedó conectado, pero la dirección no se cargó en su configuración: el servidor contestó algo que no se entiende."; }
        }

        /// <summary>
        /// Manda a la dirección que el operador escribió el reto de identidad y lee la prueba, que es un código
        /// del reto firmado con la llave del servidor: si la entrega, está hablando con la llave que el servidor anunció.
        /// </summary>
        private async Task<(string? Prueba, string Motivo)> PedirPruebaAsync(string direccion, string reto, CancellationToken ct)
        {
            string sitio = new Uri(direccion).Authority;
            string noContesta = $"{sitio} responde, pero no como el servidor de una API de Sabio: revisá que no sea la dirección del portal y que esa API esté en una versión que ya sepa contestar.";
            try
            {
                using HttpResponseMessage res = await httpClients.CreateClient(ClienteComprobacion).GetAsync($"{direccion}/{RutaIdentidad}?reto={reto}", HttpCompletionOption.ResponseHeadersRead, ct);
                if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return (null, noContesta);
                }
                if (!res.IsSuccessStatusCode)
                {
                    return (null, $"{sitio} contestó {(int)res.StatusCode}: revisá que la dirección sea la de la API y que el túnel o el proxy la dejen pasar.");
                }
                // Only the media type is compared, so a charset parameter is still accepted.
                if (res.Content.Headers.ContentType?.MediaType != "application/json")
                {
                    return (null, noContesta);
                }
                // The body is buffered with a 64 KiB cap before it is parsed.
                await res.Content.LoadIntoBufferAsync(TopeIdentidad, ct);
                IdentidadRemotaDTO? identidad = JsonSerializer.Deserialize<IdentidadRemotaDTO>(await res.Content.ReadAsStringAsync(ct), Json);
                return string.IsNullOrEmpty(identidad?.Prueba) ? (null, noContesta) : (identidad.Prueba, "");
            }
            catch (JsonException) { return (null, noContesta); }
            catch (HttpRequestException) { return (null, $"Desde la central no se llega a {sitio}: revisá que esté bien escrita y que el túnel o el proxy estén andando."); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return (null, $"{sitio} no contestó a tiempo: revisá que el túnel o el proxy estén andando."); }
        }

        /// <summary>
        /// La dirección de la API del servidor: https, o http sólo en la propia máquina. Sin consulta, fragmento ni
        /// usuario; los caminos se pegan después.
        /// </summary>
        private static string? DireccionValida(string? url)
        {
            string t = (url ?? string.Empty).Trim();
            if (t.Length > 300 || t.Length == 0)
            {
                return null;
            }
            if (!t.Contains("://", StringComparison.Ordinal))
            {
                t = Uri.UriSchemeHttps + "://" + t;
            }
            // Plain http is accepted only for loopback addresses. Query, fragment and user info
            // are rejected because paths are appended to this value later.
            if (!Uri.TryCreate(t, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)) || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
            {
                return null;
            }
            return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

        /// <summary>
        /// The comparison ignores case in the path too, and ignores surrounding spaces and trailing
        /// slashes. Two nulls count as the same.
        /// </summary>
        private static bool MismaUrl(string? a, string? b) =>
            string.Equals(a?.Trim().TrimEnd('/'), b?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

        private static ServidorConectadoDTO Rechazo(string motivo, int estado) =>
            new() { Success = false, Error = new ErrorModelDTO { Detail = motivo, StatusCode = estado } };

        /// <summary>La prueba de identidad: un HMAC del reto con la llave, para un reto que nunca se repite.</summary>
        internal static string Prueba(string llaveHash, string reto) =>
            Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(llaveHash), Encoding.UTF8.GetBytes(reto)));

        private static bool PruebaValida(string llaveHash, string reto, string prueba) =>
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Prueba(llaveHash, reto)), Encoding.UTF8.GetBytes(prueba));

        /// <summary>
        /// Saca de la lista un servidor anunciado a esta central. Devuelve falso si no estaba. Si sigue anunciándose,
        /// vuelve a aparecer sin aprobar.
        /// </summary>
        public bool Olvidar(string id)
        {
            lock (_lock)
            {
                if (!Servidores().Remove((id ?? string.Empty).ToLowerInvariant()))
                {
                    return false;
                }
                Guardar();
                return true;
            }
        }

        /// <summary>Si hubo un pedido para ese servidor hace poco: mientras tanto su anuncio se queda esperando.</summary>
        private bool Escuchando(string id) => _escuchar.TryGetValue(id, out DateTime hasta) && hasta > DateTime.UtcNow;

        /// <summary>
        /// The semaphore starts at zero, so a poll waits until PedirAsync releases it.
        /// </summary>
        private SemaphoreSlim Senal(string id) => _senales.GetOrAdd(id, _ => new SemaphoreSlim(0));

        private Dictionary<string, ServidorRemoto> Servidores()
        {
            if (_servidores is not null)
            {
                return _servidores;
            }
            try
            {
                // The file is read once and then kept in memory. If it cannot be read, this logs
                // and starts from an empty list.
                _servidores = File.Exists(_archivo)
                    ? JsonSerializer.Deserialize<List<ServidorRemoto>>(File.ReadAllText(_archivo), Json)?.ToDictionary(s => s.Id, StringComparer.Ordinal)
                    : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                MyLogger.logger.Error(ex, "Configuración remota: no se pudo leer la lista de servidores anunciados");
            }
            return _servidores ??= new Dictionary<string, ServidorRemoto>(StringComparer.Ordinal);
        }

        private void Guardar()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_archivo)!);
                // The list is written to a temporary file and then moved over the real one, so an
                // interrupted write does not leave a half-written list.
                string temporal = _archivo + ".tmp";
                File.WriteAllText(temporal, JsonSerializer.Serialize(Servidores().Values.ToList(), Json));
                File.Move(temporal, _archivo, overwrite: true);
                // The save time changes only on success, so a failed save is retried on the next
                // announcement.
                _guardado = DateTime.UtcNow;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MyLogger.logger.Error(ex, "Configuración remota: no se pudo guardar la lista de servidores anunciados");
            }
        }

        /// <summary>
        /// Times are stored as UTC. SpecifyKind marks them UTC, since values read back from the
        /// file may carry another kind.
        /// </summary>
        private static ServidorRemotoDTO Dto(ServidorRemoto s, DateTime ahora) => new()
        {
            Id = s.Id,
            Codigo = Codigo(s.Id),
            Nombre = Nombre(s),
            Empresas = s.Empresas,
            UrlPublica = s.UrlPublica,
            UrlVerificada = s.UrlVerificada,
            Sistema = s.Sistema,
            Canal = s.Canal,
            Ip = s.Ip,
            Alta = DateTime.SpecifyKind(s.Alta, DateTimeKind.Utc),
            Visto = DateTime.SpecifyKind(s.Visto, DateTimeKind.Utc),
            Conectado = ahora - s.Visto < Reciente,
            Aprobado = EstaConectado(s),
            AprobadoPor = s.AprobadoPor,
        };

        /// <summary>
        /// Si el anuncio viene de un servidor conocido con esa misma llave.
        /// </summary>
        public bool Reconoce(string id, string llave)
        {
            if (!EsHexa(id, 32) || !EsHexa(llave, 64))
            {
                return false;
            }
            lock (_lock)
            {
                // This uses the same identity and key rules as CanalAsync but never registers a
                // server.
                return Servidores().TryGetValue(id.ToLowerInvariant(), out ServidorRemoto? servidor)
                    && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(servidor.LlaveHash), Convert.FromHexString(Hash(llave)));
            }
        }

        /// <summary>
        /// The key is lower-cased before hashing, so the hex case the server sends does not change
        /// its hash.
        /// </summary>
        internal static string Hash(string llave) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(llave.ToLowerInvariant())));

        internal static bool EsHexa(string? texto, int largo) => texto is not null && texto.Length == largo && texto.All(Uri.IsHexDigit);

        private static string Cortar(string? texto, int largo)
        {
            string t = (texto ?? string.Empty).Trim();
            return t.Length > largo ? t[..largo] : t;
        }

        // Cuánto sigue contando un servidor sin aprobar desde su último anuncio.
        private static readonly System.TimeSpan VigenciaAnuncio = System.TimeSpan.FromDays(7);
        private sealed class ServidorRemoto
        {
            public string Id { get; set; } = string.Empty;
            public string LlaveHash { get; set; } = string.Empty;
            public string? UrlPublica { get; set; }
            public string? UrlVerificada { get; set; }
            public string? Canal { get; set; }
            public List<EmpresaRemotaDTO> Empresas { get; set; } = new();
            public string Sistema { get; set; } = string.Empty;
            public DateTime Alta { get; set; }
            public DateTime Visto { get; set; }
            public bool Aprobado { get; set; }
            public string? AprobadoPor { get; set; }
            public string? Ip { get; set; }
        }
    }
}
