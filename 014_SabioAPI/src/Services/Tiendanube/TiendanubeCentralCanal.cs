using Comunes;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;


namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// El canal de avisos con la central, del lado que recibe.
    ///
    /// Una tarea por cada tienda que tiene <b>Por la central</b>: abre el canal de la central, lee el buzón de esa tienda, y por cada aviso comprueba la firma con
    /// los secretos de la tienda, lo entrega al canal y le confirma <b>a la central</b> el número para que borre del buzón lo confirmado. Si el canal se corta,
    /// pide los suyos desde donde lo dejó — y si la central le avisa que el buzón se volvió a numerar, pide todo lo que tenga.
    /// </summary>
    public sealed class TiendanubeCentralCanal : IHostedService
    {
        public const string ClienteHttp = "tiendanube-central";

        // 75 s sin una línea de la central: se corta y se vuelve a conectar.
        private static readonly TimeSpan SinNoticias = TimeSpan.FromSeconds(75);
        private static readonly TimeSpan[] Esperas = { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60) };

        private TiendanubeCentral central; private SabioAPI.Services.Tiendanube.TiendanubeApp app; private TiendanubeAvisos avisos; private TiendanubeConexiones conexiones; private TiendanubeActividad actividad; private System.Net.Http.IHttpClientFactory httpClients;
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _abiertos = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, bool> _conectados = new(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource _apagado = new();

        public TiendanubeCentralCanal(TiendanubeCentral central, SabioAPI.Services.Tiendanube.TiendanubeApp app, TiendanubeAvisos avisos,
            TiendanubeConexiones conexiones, TiendanubeActividad actividad, System.Net.Http.IHttpClientFactory httpClients)
        {
            this.central = central;
            this.app = app;
            this.avisos = avisos;
            this.conexiones = conexiones;
            this.actividad = actividad;
            this.httpClients = httpClients;
        }

        /// <summary>Si hay un canal abierto con la central por esta tienda: es lo que muestra el cartel de la pantalla.</summary>
        public bool Conectado(string alias) => _conectados.TryGetValue(alias, out var c) && c;

        /// <summary>
        /// Enciende el canal de una tienda que acaba de pasar a recibir por su central. Si ya había uno abierto para esa tienda, lo deja como está.
        /// </summary>
        public void Abrir(string alias)
        {
            // Linked to _apagado, so StopAsync cancels every store's task at once.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_apagado.Token);
            if (!_abiertos.TryAdd(alias, cts))
            {
                // A connection for this alias already exists; the spare source is dropped so that
                // only one task per store ever runs.
                cts.Dispose();
                return;
            }

            _ = Task.Run(() => MantenerAsync(alias, cts.Token));
        }

        /// <summary>Se apagó la tienda que recibía por la central, o el guardado la metió de vuelta en la cola local.</summary>
        public void Cerrar(string alias)
        {
            if (_abiertos.TryRemove(alias, out var cts))
            {
                cts.Cancel();
            }
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A read error here is logged and startup continues with no connections open
                // instead of stopping the host.
                foreach (var alias in central.PorLaCentralTodas())
                {
                    Abrir(alias);
                }
            }
            catch (IOException e)
            {
                MyLogger.logger.Error(e, "Tiendanube: no se pudieron abrir los canales con la central");
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _apagado.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>La vida de una tienda mientras reciba por la central: se conecta, lee lo que haya, y reintenta si se le corta. Sabe sola si sigue siéndolo.</summary>
        private async Task MantenerAsync(string alias, CancellationToken ct)
        {
            int cortes = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var tuya = await conexiones.LeerAsync(alias, ct);
                    // Checked again before every attempt, so the task ends by itself when the
                    // store stops receiving through the relay, even if Cerrar was never called.
                    if (tuya == null || !central.PorLaCentral(alias))
                    {
                        break; // Ya no recibe por la central.
                    }

                    bool avanzo;
                    try
                    {
                        avanzo = await EscucharAsync(alias, ct);
                        if (avanzo)
                        {
                            cortes = 0;
                        }
                    }
                    catch (Exception e) when ((e is HttpRequestException or IOException or OperationCanceledException or JsonException or FormatException) && !ct.IsCancellationRequested)
                    {
                        // Se corta. Sigue abajo.
                    }

                    Marcar(alias, false);
                    // Pause between attempts: 2, 5, 15, 30, then 60 s for every failure after
                    // that. The counter only resets when a connection got through, so a relay that
                    // keeps refusing stays at 60 s.
                    await Task.Delay(Esperas[Math.Min(cortes++, Esperas.Length - 1)], ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // El apagado.
            }
            catch (Exception e)
            {
                MyLogger.logger.Error(e, "Tiendanube: se cayó el canal con la central de {Alias}", alias);
            }
            finally
            {
                Marcar(alias, false);
                // Only remove the entry if it still belongs to this task; a later Abrir for the
                // same alias may already have stored a newer source, and removing that one would
                // let a second task start.
                if (_abiertos.TryGetValue(alias, out var cts) && cts.Token == ct)
                {
                    _abiertos.TryRemove(alias, out _);
                }
            }
        }

        /// <summary>
        /// Un canal. Vuelve cuando la central corta o cuando pasa demasiado tiempo sin noticias.
        /// </summary>
        /// <returns>Si alcanzó a conectarse antes de cortarse: que no pierda los intentos a los que todavía les quedan.</returns>
        private async Task<bool> EscucharAsync(string alias, CancellationToken ct)
        {
            var buzon = central.Buzon(alias);

            // Sin aviso de la central en 75 segundos, se corta y reconecta.
            using var vigia = CancellationTokenSource.CreateLinkedTokenSource(ct);
            vigia.CancelAfter(SinNoticias);

            var http = httpClients.CreateClient(ClienteHttp);
            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // as a stream that stays open; without it the call would wait for a response that
            // never ends.
            using var res = await http.GetAsync($"{central.Url}/tiendanube/central/{buzon.Id}/stream?desde={buzon.Desde}", HttpCompletionOption.ResponseHeadersRead, vigia.Token);
            if (!res.IsSuccessStatusCode)
            {
                MyLogger.logger.Warning($"Tiendanube: la central contestó {(int)res.StatusCode} al abrir el canal de {alias}.");
                // Not counted as progress: a refusal keeps the pauses growing.
                return false;
            }

            // Marked connected only after a successful status, so the on-screen indicator means
            // the relay accepted the connection.
            Marcar(alias, true);

            var flujo = await res.Content.ReadAsStreamAsync(vigia.Token);
            using var lector = new StreamReader(flujo);
            while (await lector.ReadLineAsync(vigia.Token) is { } linea)
            {
                // Every line, heartbeat included, pushes the 75 s deadline forward; only silence
                // ends the connection.
                vigia.CancelAfter(SinNoticias);
                if (!linea.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue; // El ":" del latido y cualquier otra línea que no sea un dato.
                }

                // linea[5..] drops the "data:" prefix; what follows has to be a JSON object.
                if (JsonNode.Parse(linea[5..]) is not JsonObject n)
                {
                    continue;
                }

                if (TiendanubeApp.Texto(n["tipo"]) == "listo")
                {
                    if (n["reiniciado"]?.GetValue<bool>() == true)
                    {
                        MyLogger.logger.Warning($"Tiendanube: la central volvió a numerar el buzón de {alias}: se pide todo lo que tenga.");
                        // Resets the local position, so the next connection asks with desde from
                        // the start instead of from a number that no longer means anything.
                        central.Reiniciado(alias); // El próximo pide desde el principio.
                    }
                    continue;
                }

                // Ignored unless the type is "aviso" and it carries a number n; without n there
                // would be nothing to confirm.
                if (TiendanubeApp.Texto(n["tipo"]) != "aviso" || n["n"]?.GetValue<long>() is not { } num)
                {
                    continue;
                }

                if (TiendanubeApp.Texto(n["c"]) is { } b64)
                {
                    // Firma y entrega; después se anota el número y se le confirma a la central.
                    Entregar(alias, Convert.FromBase64String(b64), TiendanubeApp.Texto(n["f"]));
                    // The number is noted only after Entregar returns, so a failure while
                    // delivering leaves it unconfirmed and the relay sends it again. A
                    // notification with a bad signature is still noted and confirmed, so it is not
                    // asked for again.
                    central.Recibido(alias, num);
                    // Not awaited: a slow confirmation does not hold up reading. If it fails, the
                    // relay keeps the notification and resends it, so the receiver has to tolerate
                    // duplicates.
                    _ = AvisarRecibidoAsync(http, buzon.Id, num);
                }
            }
            return true;
        }

        private void Entregar(string alias, byte[] cuerpo, string? firma)
        {
            // The signature is checked over the decoded bytes exactly as received, before any
            // parsing.
            if (!app.FirmaValida(cuerpo, firma))
            {
                MyLogger.logger.Warning($"Tiendanube: llegó por la central un aviso para {alias} con una firma que no coincide. Se descartó.");
                return;
            }

            JsonObject? payload;
            try
            {
                payload = JsonNode.Parse(cuerpo) as JsonObject;
            }
            catch (JsonException)
            {
                return;
            }

            var evento = TiendanubeApp.Texto(payload?["event"]);
            if (string.IsNullOrWhiteSpace(evento))
            {
                return;
            }

            // store_id may come as text or as a number; either way it must parse to a long,
            // otherwise the notification is dropped.
            if (!long.TryParse(TiendanubeApp.Texto(payload?["store_id"]), out var storeId))
            {
                return;
            }

            avisos.Recibir(alias, evento.Trim(), storeId, TiendanubeApp.Texto(payload?["id"]));
        }

        /// <summary>La confirmación para la central: si no se logra, el aviso vuelve la próxima vez.</summary>
        private async Task AvisarRecibidoAsync(HttpClient http, string buzon, long numero)
        {
            try
            {
                // A separate 15 s limit not tied to the connection's ct, so the confirmation can
                // still complete after the connection is closed.
                using var corte = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var res = await http.PostAsync($"{central.Url}/tiendanube/central/{buzon}/recibido?hasta={numero}", null, corte.Token);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // El aviso vuelve a aparecer la próxima vez que la central se comunica.
            }
        }

        /// <summary>Cuando cambia si se pudo abrir, anuncia el estado de la tienda.</summary>
        private void Marcar(string alias, bool conectado)
        {
            // Announces only real changes, so the repeated false at each retry does not flood the
            // activity feed.
            if (_conectados.TryGetValue(alias, out var antes) && antes == conectado)
            {
                return;
            }
            _conectados[alias] = conectado;
            actividad.AvisarEstado(alias);
        }
    }
}
