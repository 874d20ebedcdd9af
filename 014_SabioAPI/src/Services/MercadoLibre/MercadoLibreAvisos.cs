using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using QuataTia.DTOs.MercadoLibre;
using Serilog;
using ILogger = Serilog.ILogger;

namespace SabioAPI.Services.MercadoLibre
{
    /// <summary>
    /// El buzón de avisos de Mercado Libre.
    ///
    /// Cada aviso se guarda en disco antes de procesarlo: "recibido" no significa "procesado".
    /// Los avisos de una misma cuenta se atienden de a uno, y si Mercado Libre no responde se
    /// reintentan más tarde. Lo que quedó a medias cuando se apagó la telaraña se retoma al
    /// arrancar con <see cref="Retomar"/>.
    ///
    /// <para>
    /// Cómo se reparte un aviso. Cada aviso se escribe en el buzón de la telaraña que conoce a
    /// ese vendedor (<see cref="MercadoLibreRegistro.Destino"/>) y se procesa ahí. Si el vendedor
    /// es de otra telaraña, la central reenvía el aviso a esa telaraña por su dirección pública
    /// (<c>Servidor</c>); el reenvío se apunta también en disco y se reintenta hasta que responde.
    /// </para>
    /// </summary>
    public sealed partial class MercadoLibreAvisos
    {
        private readonly MercadoLibreApp _app;
        private readonly MercadoLibreConexiones _conexiones;
        private readonly MercadoLibreRegistro _registro;
        private readonly MercadoLibreActividad _actividad;
        private readonly IServiceScopeFactory _scopes;
        private readonly IHttpClientFactory _httpClients;
        private readonly string _raiz;

        private readonly object _lock = new object();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _turnos
            = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, (string Detalle, DateTime Cuando)> _anotados
            = new ConcurrentDictionary<string, (string Detalle, DateTime Cuando)>(StringComparer.Ordinal);

        /// <summary>Si el mismo recurso da la misma anotación dentro de este plazo, es un aviso repetido y no se anota.</summary>
        private static readonly TimeSpan Pegados = TimeSpan.FromSeconds(30);

        private static readonly TimeSpan[] Esperas =
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(2)
        };

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private const string CarpetaReenvios = "_reenvios";

        public MercadoLibreAvisos(MercadoLibreApp app, MercadoLibreConexiones conexiones, MercadoLibreRegistro registro,
            MercadoLibreActividad actividad, IServiceScopeFactory scopes, IHttpClientFactory httpClients)
        {
            _app = app;
            _conexiones = conexiones;
            _registro = registro;
            _actividad = actividad;
            _scopes = scopes;
            _httpClients = httpClients;
            _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "mercadolibre", "avisos");
        }

        // =====================================================================================
        // Recibir: la telaraña a la que Mercado Libre le habla
        // =====================================================================================

        public void Recibir(string cuerpo, string urlApi)
        {
            JsonObject? aviso;
            try { aviso = JsonNode.Parse(cuerpo) as JsonObject; }
            catch (JsonException) { return; }

            string? tema = MercadoLibreApp.Texto(aviso?["topic"])?.Trim();
            string? recurso = MercadoLibreApp.Texto(aviso?["resource"])?.Trim();
            if (string.IsNullOrEmpty(tema) || string.IsNullOrEmpty(recurso)
                || !long.TryParse(MercadoLibreApp.Texto(aviso?["user_id"]), out long vendedor))
            {
                return;
            }
            string? application = MercadoLibreApp.Texto(aviso?["application_id"]);
            // Notices that name another application are ignored; a missing application_id is
            // accepted.
            if (application is not null && application != _app.AppId) { return; }

            MercadoLibreDestino? destino = _registro.Destino(vendedor);
            string? alias = destino?.Alias;
            if (alias is not null)
            {
                Encolar(alias, new MercadoLibreAviso
                {
                    Tema = tema,
                    Recurso = recurso,
                    Vendedor = vendedor,
                    Llego = DateTime.Now
                });
                return;
            }

            // No es de esta telaraña: la central lo reenvía al servidor que conoce al vendedor;
            // ninguna otra hace nada.
            string? servidor = destino?.Servidor;
            // Only the central instance forwards, so a notice received by several instances is
            // forwarded once.
            if (servidor is not null && _app.EsCentral(urlApi))
            {
                Reenviar(new Reenvio { Servidor = servidor, Cuerpo = cuerpo });
            }
        }

        /// <summary>Guarda el aviso en el buzón de la telaraña y nunca espera: lo procesa aparte.</summary>
        public void Encolar(string alias, MercadoLibreAviso aviso)
        {
            _actividad.AnotarAviso(alias);

            string archivo = Path.Combine(Carpeta(alias),
                MercadoLibreActividad.NombreSeguro(aviso.Tema) + "~" + Clave(aviso.Recurso) + ".pend");
            lock (_lock)
            {
                // La misma clave no se guarda dos veces: el que está pendiente ya lee el recurso entero.
                if (File.Exists(archivo)) { return; }
                // Writing under the same lock as the existence check keeps two concurrent notices
                // from both creating the file.
                File.WriteAllText(archivo, JsonSerializer.Serialize(aviso, Json));
            }
            // Fire and forget: the caller never waits, and the file on disk is what guarantees the
            // notice is not lost.
            _ = Task.Run(() => ProcesarAsync(alias, archivo));
        }

        /// <summary>Cuántos avisos están guardados de una telaraña: pendientes y sin terminar.</summary>
        public int EnCola(string alias)
        {
            string carpeta = Path.Combine(_raiz, MercadoLibreActividad.NombreSeguro(alias));
            try
            {
                // Counts both waiting (.pend) and in-progress (.proc) files; a missing folder or
                // an IO error reports zero.
                return Directory.Exists(carpeta)
                    ? Directory.GetFiles(carpeta, "*.pend").Length + Directory.GetFiles(carpeta, "*.proc").Length
                    : 0;
            }
            catch (IOException) { return 0; }
        }

        /// <summary>
        /// Vuelve a abrir, al arrancar, los avisos y los reenvíos que no terminaron antes de que
        /// se apagara la telaraña: lo que estaba en curso se reintenta.
        /// </summary>
        public void Retomar()
        {
            // Pending forwards live in the _reenvios folder beside the per-alias folders and are
            // resumed on their own.
            if (!Directory.Exists(_raiz)) { return; }

            foreach (string carpeta in Directory.GetDirectories(_raiz))
            {
                string nombre = Path.GetFileName(carpeta);
                if (nombre == CarpetaReenvios)
                {
                    foreach (string fwd in Directory.GetFiles(carpeta, "*.fwd"))
                    {
                        _ = Task.Run(() => ReenviarAsync(fwd));
                    }
                    continue;
                }

                foreach (string proc in Directory.GetFiles(carpeta, "*.proc"))
                {
                    string pend = Path.ChangeExtension(proc, ".pend");
                    // A leftover .proc is turned back into .pend so it is processed again; if a
                    // newer .pend for the same resource already exists, that one wins and the
                    // .proc is dropped, since both read the same resource.
                    if (File.Exists(pend)) { File.Delete(proc); } else { File.Move(proc, pend); }
                }
                foreach (string pend in Directory.GetFiles(carpeta, "*.pend"))
                {
                    _ = Task.Run(() => ProcesarAsync(nombre, pend));
                }
            }
        }

        // =====================================================================================
        // Procesar: tomar el turno de la cuenta, leer el cambio y anotarlo
        // =====================================================================================

        /// <summary>
        /// Procesa un aviso guardado: con el turno de la cuenta lo pasa de pendiente a en curso, lo atiende y lo
        /// borra; si Mercado Libre no responde, lo deja para reintentar.
        /// </summary>
        private async Task ProcesarAsync(string alias, string archivo)
        {
            SemaphoreSlim turno = _turnos.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
            await turno.WaitAsync();
            try
            {
                string proc = Path.ChangeExtension(archivo, ".proc");
                lock (_lock)
                {
                    // Otro proceso ya lo tomó (o lo terminó).
                    if (!File.Exists(archivo)) { return; }
                    File.Move(archivo, proc, true);
                }

                MercadoLibreAviso? aviso = JsonSerializer.Deserialize<MercadoLibreAviso>(File.ReadAllText(proc), Json);
                if (aviso is null) { TryBorrar(proc); return; }
                try
                {
                    await AtenderAsync(alias, aviso);
                    TryBorrar(proc);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or MercadoLibreApiException)
                {
                    Reintentar(alias, archivo, proc, aviso, ex);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Mercado Libre: no se pudo procesar el aviso {Archivo} de {Alias}", archivo, alias);
                    TryBorrar(proc);
                }
            }
            finally
            {
                turno.Release();
            }
        }

        private void Reintentar(string alias, string archivo, string proc, MercadoLibreAviso aviso, Exception ex)
        {
            aviso.Intentos++;
            // Intentos counts failures so far; with five waits, the sixth failure gives up.
            // Intentos 1 waits Esperas[0] (30 s), Intentos 5 waits Esperas[4] (2 h).
            bool agoto = aviso.Intentos > Esperas.Length;

            _actividad.Registrar(alias, new MercadoLibreActividadDTO
            {
                Sentido = MercadoLibreSentido.Entrada,
                Resultado = agoto ? MercadoLibreResultado.Falla : MercadoLibreResultado.Reintenta,
                Evento = aviso.Tema,
                Recurso = aviso.Recurso,
                Que = MercadoLibreDescriptor.QueDe(aviso),
                Detalle = agoto
                    ? "Mercado Libre no respondió después de varios intentos."
                    : $"Mercado Libre no respondió. Se vuelve a intentar solo en {Texto(Esperas[aviso.Intentos - 1])}.",
                QueHacer = agoto ? "Se vuelve a leer con el próximo aviso del mismo recurso." : null
            });

            if (agoto)
            {
                MyLogger.logger.Warning(ex, "Mercado Libre: el aviso {Tema} {Recurso} de {Alias} se dejó de reintentar",
                    aviso.Tema, aviso.Recurso, alias);
                TryBorrar(proc);
                return;
            }

            // El aviso vuelve a estar guardado antes de dejar de estar en el archivo de proceso:
            // si el proceso se cae ahora mismo, se retoma al reiniciar.
            lock (_lock)
            {
                // A fresh notice for the same resource arrived while this one was being processed;
                // it already reads the whole resource, so the retry is dropped instead of
                // overwriting it.
                if (File.Exists(archivo)) { TryBorrar(proc); return; }
                // The rewritten file keeps the raised Intentos, so a restart resumes the count
                // instead of starting over.
                File.WriteAllText(archivo, JsonSerializer.Serialize(aviso, Json));
                TryBorrar(proc);
            }

            TimeSpan espera = Esperas[aviso.Intentos - 1];
            _ = Task.Run(async () =>
            {
                await Task.Delay(espera);
                await ProcesarAsync(alias, archivo);
            });
        }

        private async Task AtenderAsync(string alias, MercadoLibreAviso aviso)
        {
            MercadoLibreConexion? conexion = await _conexiones.LeerAsync(alias);
            // A notice for a seller different from the one now connected under this alias is
            // dropped, as after the account was reconnected to another seller.
            if (conexion is null || conexion.VendedorId != aviso.Vendedor) { return; }

            (MercadoLibreApi api, _) = await _conexiones.ApiAsync(alias);

            DateTime inicio = DateTime.UtcNow;
            MercadoLibreActividadDTO? anotar;
            try
            {
                using IServiceScope scope = _scopes.CreateScope();
                IMercadoLibreTema el = scope.ServiceProvider.GetServices<IMercadoLibreTema>()
                    .FirstOrDefault(t => t.Atiende(aviso.Tema)) ?? new MercadoLibreDescriptor();
                anotar = await el.AtenderAsync(alias, aviso, api, conexion, CancellationToken.None);
            }
            catch (MercadoLibreApiException ex) when (ex.SinPermiso)
            {
                await _conexiones.MarcarCortadaAsync(alias, "Mercado Libre ya no le da acceso a MelvaZa: hay que volver a conectar la cuenta.");
                _actividad.Registrar(alias, new MercadoLibreActividadDTO
                {
                    Sentido = MercadoLibreSentido.Interno,
                    Resultado = MercadoLibreResultado.Falla,
                    Que = "Cuenta sin permiso",
                    Detalle = "Mercado Libre ya no le da acceso a MelvaZa a la cuenta.",
                    QueHacer = "Volvé a conectar la cuenta desde Ajustes."
                });
                _actividad.AvisarEstado(alias);
                return;
            }

            if (anotar is null) { return; }

            string recurrencia = alias + "|" + aviso.Recurso;
            DateTime ahora = DateTime.UtcNow;
            // Repeated notices within 30 seconds that yield the same Detalle are recorded once; a
            // different Detalle or a later arrival is recorded again.
            if (_anotados.TryGetValue(recurrencia, out var previo)
                && previo.Detalle == anotar.Detalle && ahora - previo.Cuando < Pegados)
            {
                // La misma anotación, justo después: es un aviso repetido.
                return;
            }
            Recordar(recurrencia, anotar.Detalle, ahora);

            anotar.Sentido = MercadoLibreSentido.Entrada;
            anotar.Evento ??= aviso.Tema;
            anotar.Recurso ??= aviso.Recurso;
            // Ms is measured from before the handler lookup to the dedup check, unless the handler
            // already set it.
            anotar.Ms ??= (int)(ahora - inicio).TotalMilliseconds;
            _actividad.Registrar(alias, anotar);
        }

        /// <summary>Se acuerda de la última anotación de cada recurso, para no repetirla si el aviso llega dos veces.</summary>
        private void Recordar(string clave, string detalle, DateTime cuando)
        {
            _anotados[clave] = (detalle, cuando);
            // Cleanup only runs past 3000 entries, and only removes entries older than the
            // 30-second window, so the map can stay above 3000 while many are recent.
            if (_anotados.Count <= 3000) { return; }

            // Se acota por cantidad: se olvidan las anotaciones que ya pasaron el plazo.
            foreach (string viejo in _anotados.Where(x => cuando - x.Value.Cuando > Pegados).Select(x => x.Key).ToList())
            {
                _anotados.TryRemove(viejo, out _);
            }
        }

        // =====================================================================================
        // Reenviar: por la dirección pública de la telaraña que conoce al vendedor
        // =====================================================================================

        private void Reenviar(Reenvio reenvio)
        {
            string carpeta = Path.Combine(_raiz, CarpetaReenvios);
            Directory.CreateDirectory(carpeta);

            // Each forward gets its own random name: forwards are not deduplicated by resource.
            string archivo = Path.Combine(carpeta, $"{Guid.NewGuid():N}.fwd");
            File.WriteAllText(archivo, JsonSerializer.Serialize(reenvio, Json));
            _ = Task.Run(() => ReenviarAsync(archivo));
        }

        private async Task ReenviarAsync(string archivo)
        {
            Reenvio? reenvio = null;
            try
            {
                string json = await File.ReadAllTextAsync(archivo);
                reenvio = JsonSerializer.Deserialize<Reenvio>(json, Json);
                if (reenvio is null) { TryBorrar(archivo); return; }

                var http = _httpClients.CreateClient("mercadolibre");
                using var corte = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using HttpResponseMessage respuesta = await http.PostAsync(
                    reenvio.Servidor + "/webhooks/mercadolibre",
                    new StringContent(reenvio.Cuerpo, Encoding.UTF8, "application/json"), corte.Token);

                // Lo que se rechaza por el cuerpo no se reintenta.
                int codigo = (int)respuesta.StatusCode;
                // Success and client errors end the forward; 408 and 429 are client codes that
                // still deserve a retry, and 5xx falls through to the retry below.
                if (respuesta.IsSuccessStatusCode || (codigo >= 400 && codigo < 500 && codigo != 408 && codigo != 429))
                {
                    TryBorrar(archivo);
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
            {
                // Quien recibe no está, o no respondió: se vuelve a intentar dentro de un rato.
            }
            // A file that could not be read or parsed leaves reenvio null and is never retried; it
            // stays on disk until the next Retomar picks it up.
            if (reenvio is null) { return; }

            reenvio.Intentos++;
            // Same limit as the notices: five waits, then the forward file is deleted.
            if (reenvio.Intentos > Esperas.Length)
            {
                MyLogger.logger.Warning($"Mercado Libre: se dejó de reenviar un aviso a {reenvio.Servidor} después de {Esperas.Length} intentos.");
                TryBorrar(archivo);
                return;
            }
            // The raised count is written before waiting, so a restart during the delay keeps the
            // attempt total.
            await File.WriteAllTextAsync(archivo, JsonSerializer.Serialize(reenvio, Json));

            await Task.Delay(Esperas[reenvio.Intentos - 1]);
            // The retry recurses after the delay; the depth is bounded by Esperas.Length.
            await ReenviarAsync(archivo);
        }

        /// <summary>
        /// Whole units, truncated: 30 s gives "30 s", 2 min gives "2 min", 2 h gives "2 h".
        /// </summary>
        private static string Texto(TimeSpan espera)
            => espera.TotalMinutes < 1 ? $"{(int)espera.TotalSeconds} s"
             : espera.TotalHours < 1 ? $"{(int)espera.TotalMinutes} min"
             : $"{(int)espera.TotalHours} h";

        // =====================================================================================
        // Disco
        // =====================================================================================

        /// <summary>
        /// La clave del aviso es la del recurso, no la de la llegada: el mismo cambio que llega
        /// dos veces es un solo aviso. El recurso arranca con la barra ("/orders/123"): sin
        /// saneado el nombre queda partido en subcarpetas.
        /// </summary>
        private static string Clave(string recurso)
        {
            string limpio = MercadoLibreActividad.NombreSeguro(recurso.Trim('/').Replace('/', '-'));
            // The readable part is cut to 60 characters; the hash suffix keeps long resources
            // distinct.
            if (limpio.Length > 60) { limpio = limpio.Substring(0, 60); }
            // Para que dos recursos que se sanean igual no compartan clave: el hash es del recurso completo.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(recurso))).Substring(0, 10).ToLowerInvariant();
            return limpio + "-" + hash;
        }

        private string Carpeta(string alias)
        {
            string carpeta = Path.Combine(_raiz, MercadoLibreActividad.NombreSeguro(alias));
            // Creates the alias folder on demand; EnCola uses the same path without creating it.
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        private static void TryBorrar(string archivo)
        {
            try { File.Delete(archivo); }
            catch (IOException) { }
        }

        private sealed class Reenvio
        {
            public string Servidor { get; set; } = string.Empty;
            public string Cuerpo { get; set; } = string.Empty;
            public int Intentos { get; set; }
        }
    }

    /// <summary>
    /// Al arrancar la telaraña: retoma los avisos y reenvíos que quedaron guardados antes de
    /// apagarse, y se pone al día con lo que el buzón de Mercado Libre guardó mientras tanto.
    ///
    /// Esto recuperar la informacion desde que se desconecto del servidor hasta la actualidad.
    /// </summary>
    public sealed class MercadoLibreArranque : IHostedService
    {
        private readonly MercadoLibreAvisos _avisos;
        private readonly MercadoLibreSalida _salida;
        private readonly MercadoLibreRegistro _registro;
        private readonly MercadoLibreConexiones _conexiones;
        private readonly MercadoLibreApp _app;
        private readonly IServiceScopeFactory _scopes;

        /// <summary>Los días de ventas que se revisan al arrancar.</summary>
        private const int DiasAlArrancar = 2;

        /// <summary>Los temas cuyos avisos perdidos se le piden al buzón de Mercado Libre.</summary>
        private static readonly string[] TemasPerdidos = { "orders_v2", "shipments", "questions", "items", "post_purchase", "claims", "messages" };

        public MercadoLibreArranque(MercadoLibreAvisos avisos, MercadoLibreSalida salida, MercadoLibreRegistro registro,
            MercadoLibreConexiones conexiones, MercadoLibreApp app, IServiceScopeFactory scopes)
        {
            _avisos = avisos;
            _salida = salida;
            _registro = registro;
            _conexiones = conexiones;
            _app = app;
            _scopes = scopes;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Notices are resumed before missed feeds are requested, so recovered notices for
                // the same resource find the .pend already present and are not duplicated.
                _avisos.Retomar();
                _salida.Retomar();
                foreach (string alias in _registro.Locales())
                {
                    _ = Task.Run(() => PonerseAlDiaAsync(alias));
                }
            }
            catch (IOException ex)
            {
                MyLogger.logger.Error(ex, "Mercado Libre: no se pudieron retomar los avisos pendientes");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Le pide al buzón de Mercado Libre los avisos que no pudo entregar, de cada tema y
        /// hasta 1.000 por tema, y los atiende como si acabaran de llegar. Después pone al día
        /// las ventas de los últimos días.
        /// </summary>
        private async Task PonerseAlDiaAsync(string alias)
        {
            try
            {
                (MercadoLibreApi api, MercadoLibreConexion conexion) = await _conexiones.ApiAsync(alias);
                foreach (string tema in TemasPerdidos)
                {
                    try
                    {
                        // Up to ten pages of 100 per topic; a short page ends the topic early.
                        for (int offset = 0; offset < 1000; offset += 100)
                        {
                            JsonNode? perdidos = await api.LeerAsync(
                                $"missed_feeds?app_id={_app.AppId}&topic={tema}&limit=100&offset={offset}");
                            var mensajes = (perdidos?["messages"] as JsonArray)?.OfType<JsonNode>().ToList()
                                ?? new List<JsonNode>();
                            foreach (JsonNode? aviso in mensajes)
                            {
                                // The feed is per application, so notices of other sellers are
                                // skipped by comparing user_id as invariant text.
                                if (MercadoLibreApp.Texto(aviso?["user_id"]) != conexion.VendedorId.ToString(CultureInfo.InvariantCulture)) { continue; }
                                if (MercadoLibreApp.Texto(aviso?["resource"]) is not { Length: > 0 } recurso) { continue; }
                                _avisos.Encolar(alias, new MercadoLibreAviso
                                {
                                    Tema = MercadoLibreApp.Texto(aviso?["topic"]) ?? tema,
                                    Recurso = recurso,
                                    Vendedor = conexion.VendedorId,
                                    Llego = DateTime.Now
                                });
                            }
                            if (mensajes.Count < 100) { break; }
                        }
                    }
                    catch (MercadoLibreApiException) { /* ese tema no está activado en la aplicación */ }
                }

                using IServiceScope scope = _scopes.CreateScope();
                // Sales of the last DiasAlArrancar days are re-read after the notices, covering
                // changes the feed did not return.
                await MercadoLibreVentasService.PonerseAlDiaAsync(alias, api, conexion, DiasAlArrancar,
                    scope.ServiceProvider.GetRequiredService<MercadoLibreVentasFlujo>(),
                    scope.ServiceProvider.GetRequiredService<MercadoLibreVentasMapa>(), CancellationToken.None);
            }
            catch (Exception ex) when (ex is MercadoLibreSinConexionException or HttpRequestException or TaskCanceledException or MercadoLibreApiException)
            {
                // Lo retoma el aviso nuevo, la próxima vez que se abra la lista o cuando
                // Mercado Libre mande algo.
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Mercado Libre: no se pudieron recuperar las ventas de {Alias} al arrancar", alias);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
