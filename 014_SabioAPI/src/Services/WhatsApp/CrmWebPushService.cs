/*
 * Delivers chat notifications to the devices that human CRM agents have subscribed, either as
 * browser Web Push signed with VAPID or through FCM for app endpoints. Callers register and remove
 * subscriptions through the subscription store. The notification methods pick the recipient users,
 * serialize one camelCase JSON payload and pass it to EnviarAsync once per device. Recipients come
 * from the alias's Crm_Agentes table, leaving out the configured AI agent number. ConfigurarVapid
 * loads the VAPID credentials into the shared push client once, before a send loop. Endpoints that
 * a push service or FCM reports as gone are deleted from the store as they are found.
 */
using System.Net;
using System.Text.Json;
using Comunes;
using Lib.Net.Http.WebPush;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// Envía push Web a los agentes humanos cuando llega un mensaje del cliente.
    /// </summary>
    public class CrmWebPushService : ICrmWebPushService
    {
        private readonly IWebPushVapidStore _vapid;
        private readonly IWebPushSubscriptionStore _subscriptions;
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        /// <summary>
        /// Built per instance over the static PushHttp client; its VAPID authentication is assigned
        /// later by ConfigurarVapid, not here.
        /// </summary>
        private readonly PushServiceClient _pushClient;
        private readonly PushFcm _fcm;
        /// <summary>
        /// _vapidListo is checked both outside and inside _vapidLock so the credentials are
        /// assigned to _pushClient once per instance, and later calls skip the lock.
        /// </summary>
        private bool _vapidListo;
        private readonly object _vapidLock = new();

        public CrmWebPushService(
            IWebPushVapidStore vapid,
            IWebPushSubscriptionStore subscriptions,
            ISabioDbContextFactory dbFactory,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            PushFcm fcm)
        {
            _vapid = vapid;
            _subscriptions = subscriptions;
            _dbFactory = dbFactory;
            _configuration = configuration;
            _pushClient = new PushServiceClient(PushHttp);
            _fcm = fcm;
        }

        /// <summary>
        /// Configurado is true only when a non-blank public key comes back and the store also
        /// reports itself configured; a blank key gives false.
        /// </summary>
        public WebPushVapidPublicKeyDTO ObtenerClavePublica()
        {
            var pub = _vapid.ObtenerClavePublica();
            return new WebPushVapidPublicKeyDTO
            {
                PublicKey = pub,
                Configurado = !string.IsNullOrWhiteSpace(pub) && _vapid.EstaConfigurado()
            };
        }

        public WebPushActionResultDTO Suscribir(string alias, int userId, WebPushSubscribeRequestDTO request)
        {
            if (string.IsNullOrWhiteSpace(alias) || userId <= 0)
                return new WebPushActionResultDTO { Success = false, Error = "Usuario o alias inválido." };

            // Browser subscriptions need the endpoint plus both P256dh and Auth to encrypt
            // payloads, while endpoints recognised by PushFcm.EsDeApp are accepted with the
            // endpoint alone; a null request fails here as incomplete.
            if (string.IsNullOrWhiteSpace(request?.Endpoint)
                || (!PushFcm.EsDeApp(request.Endpoint)
                    && (string.IsNullOrWhiteSpace(request.Keys?.P256dh) || string.IsNullOrWhiteSpace(request.Keys?.Auth))))
                return new WebPushActionResultDTO { Success = false, Error = "Suscripción incompleta." };

            _vapid.ObtenerClavePublica();
            _subscriptions.Guardar(alias, userId, request);
            return new WebPushActionResultDTO { Success = true };
        }

        public WebPushActionResultDTO Desuscribir(string alias, int userId, string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                return new WebPushActionResultDTO { Success = false, Error = "Falta el endpoint." };

            // Success mirrors whether the store removed a matching record, so an unknown endpoint
            // gives Success false with an explanatory error.
            var eliminado = _subscriptions.Eliminar(alias, userId, endpoint);
            return new WebPushActionResultDTO { Success = eliminado, Error = eliminado ? null : "No se encontró esa suscripción." };
        }

        /// <summary>
        /// Resolution failures are logged and swallowed, and EnviarAsync absorbs per-device send
        /// failures, so one failing device does not stop the rest.
        /// </summary>
        public async Task NotificarMensajeEntranteAsync(string alias, ChatBandejaDTO chat, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(alias) || chat == null) return;
            // When the last message is flagged as the agents' own, nobody is notified.
            if (chat.UltimoMensajeMio) return;

            List<WebPushSubscriptionRecord> destinatarios;
            try
            {
                destinatarios = await ResolverDestinatariosAsync(alias, chat, ct);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[WebPush] No se pudieron resolver destinatarios para {Alias}/{Chat}", alias, chat.ChatId);
                return;
            }

            if (destinatarios.Count == 0) return;

            // `tag` por ticket: si llegan varios mensajes seguidos del mismo cliente,
            // el Service Worker reemplaza la notificación en vez de apilarlas.
            var titulo = string.IsNullOrWhiteSpace(chat.Nombre) ? "WhatsApp" : chat.Nombre.Trim();
            // The body is cut to 120 characters by Recortar; the title is only trimmed, never
            // shortened.
            var cuerpo = string.IsNullOrWhiteSpace(chat.UltimoMensaje) ? "Nuevo mensaje" : Recortar(chat.UltimoMensaje.Trim(), 120);
            // Example: TicketNumero 57 gives /crm/chat?ticket=57; a null or 0 ticket falls back to
            // the plain chat page.
            var url = chat.TicketNumero is > 0 ? $"/crm/chat?ticket={chat.TicketNumero}" : "/crm/chat";

            // Tag example: ticket 57 yields crm-chat-57; without a ticket the ChatId is used
            // instead, so ticketless chats still group per chat.
            var payload = JsonSerializer.Serialize(new
            {
                titulo,
                cuerpo,
                url,
                tag = $"crm-chat-{chat.TicketNumero?.ToString() ?? chat.ChatId}",
                chatId = chat.ChatId,
                ticketNumero = chat.TicketNumero,
                plataforma = chat.Plataforma,
                ticketEstado = chat.TicketEstado,
                fecha = chat.UltimoMensajeFecha
            }, PayloadJson);

            // Runs before the loop so browser sends inside EnviarAsync carry VAPID authentication.
            ConfigurarVapid();
            foreach (var sub in destinatarios)
            {
                // Devices are sent one at a time; cancellation is checked between devices, and
                // pushes already sent stay sent.
                ct.ThrowIfCancellationRequested();
                await EnviarAsync(alias, sub, payload, ct);
            }
        }

        public async Task NotificarAgenteAsync(
            string alias,
            int agenteNumero,
            string titulo,
            string cuerpo,
            string url,
            string tag,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(alias) || agenteNumero <= 0) return;

            int usuario;
            try
            {
                using var db = _dbFactory.CreateDbContext(alias);
                // A missing agent row yields the default 0, which NotificarUsuarioAsync rejects as
                // an invalid user and returns without sending.
                usuario = await db.Crm_Agentes.AsNoTracking()
                    .Where(a => a.Numero == agenteNumero)
                    .Select(a => a.Usuario)
                    .FirstOrDefaultAsync(ct);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[WebPush] No se pudo resolver el agente {Agente} de {Alias}", agenteNumero, alias);
                return;
            }

            await NotificarUsuarioAsync(alias, usuario, titulo, cuerpo, url, tag, ct);
        }

        public bool TieneSuscripciones(string alias, int usuario)
        {
            // A blank alias or non-positive user returns false without querying the store.
            return !string.IsNullOrWhiteSpace(alias)
                && usuario > 0
                && _subscriptions.ObtenerPorUsuario(alias, usuario).Any();
        }

        public async Task NotificarUsuarioAsync(
            string alias,
            int usuario,
            string titulo,
            string cuerpo,
            string url,
            string tag,
            CancellationToken ct = default,
            IReadOnlyList<(string Action, string Title)>? acciones = null,
            int? insignia = null)
        {
            if (string.IsNullOrWhiteSpace(alias) || usuario <= 0) return;

            // Copied into a list so the count check and the send loop work on one fixed set while
            // EnviarAsync may delete expired endpoints from the store.
            var suscripciones = _subscriptions.ObtenerPorUsuario(alias, usuario).ToList();
            if (suscripciones.Count == 0) return;

            // Recortar keeps max-1 characters plus an ellipsis: an 85-character title becomes 79
            // characters plus …, 80 in total; exactly 80 passes unchanged.
            var tituloRecortado = Recortar(titulo, 80);
            var cuerpoRecortado = Recortar(cuerpo, 120);

            // A null acciones or insignia is written as JSON null, since these options do not
            // ignore nulls.
            var payload = JsonSerializer.Serialize(new
            {
                titulo = tituloRecortado,
                cuerpo = cuerpoRecortado,
                url,
                tag,
                // Máximo 2 acciones: las que sobran se descartan.
                acciones = acciones?.Take(2).Select(a => new { action = a.Action, title = a.Title }).ToArray(),
                insignia
            }, PayloadJson);

            ConfigurarVapid();
            foreach (var sub in suscripciones)
            {
                ct.ThrowIfCancellationRequested();
                await EnviarAsync(alias, sub, payload, ct);
            }
        }

        /// <summary>
        /// Resuelve los usuarios que deben recibir el aviso.
        /// Si el ticket ya tiene agente, solo él.
        /// </summary>
        private async Task<List<WebPushSubscriptionRecord>> ResolverDestinatariosAsync(
            string alias,
            ChatBandejaDTO chat,
            CancellationToken ct)
        {
            // The AI agent is never a push recipient; its number decides whether the ticket counts
            // as assigned to a human.
            int agenteIaId = AgenteIaId();

            // Assigned to a human: only that agent's user is notified. If the row is missing or
            // its user is 0, the result is empty rather than falling back to all agents.
            if (chat.AgenteNumero > 0 && chat.AgenteNumero != agenteIaId)
            {
                using var db = _dbFactory.CreateDbContext(alias);
                var usuario = await db.Crm_Agentes.AsNoTracking()
                    .Where(a => a.Numero == chat.AgenteNumero)
                    .Select(a => a.Usuario)
                    .FirstOrDefaultAsync(ct);

                return usuario > 0
                    ? _subscriptions.ObtenerPorUsuario(alias, usuario).ToList()
                    : new List<WebPushSubscriptionRecord>();
            }

            // Tickets de la IA: avisar a todos los agentes humanos con usuario,
            // para que el que tenga criterio agarre la conversación.
            var agentes = await UsuariosAgentesAsync(alias, agenteIaId, ct);
            // All subscriptions of the alias, kept only when their UserId belongs to a human
            // agent; users who are not agents are dropped.
            return _subscriptions.ObtenerPorAlias(alias)
                .Where(s => agentes.Contains(s.UserId))
                .ToList();
        }

        /// <summary>
        /// Collects the users of every agent except the AI one and those without a user; the
        /// HashSet removes duplicates when several agent rows share a user, so each is notified
        /// once.
        /// </summary>
        private async Task<HashSet<int>> UsuariosAgentesAsync(string alias, int agenteIaId, CancellationToken ct)
        {
            using var db = _dbFactory.CreateDbContext(alias);
            var usuarios = await db.Crm_Agentes.AsNoTracking()
                .Where(a => a.Numero != agenteIaId && a.Usuario > 0)
                .Select(a => (int)a.Usuario)
                .ToListAsync(ct);
            return usuarios.ToHashSet();
        }

        public async Task NotificarAgentesAsync(
            string alias,
            string titulo,
            string cuerpo,
            string url,
            string tag,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(alias)) return;

            HashSet<int> agentes;
            try
            {
                agentes = await UsuariosAgentesAsync(alias, AgenteIaId(), ct);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[WebPush] No se pudieron leer los agentes de {Alias}", alias);
                return;
            }

            // One NotificarUsuarioAsync call per distinct user, in sequence; a user without
            // subscriptions returns early there.
            foreach (var usuario in agentes)
                await NotificarUsuarioAsync(alias, usuario, titulo, cuerpo, url, tag, ct);
        }

        private int AgenteIaId()
        {
            // Example: a missing, non-numeric or non-positive setting such as "0" falls back to
            // 1111; "25" gives 25.
            return int.TryParse(_configuration["Settings:SabioIA:WhatsApp:AgenteIAId"], out var id) && id > 0
                ? id
                : 1111;
        }

        private void ConfigurarVapid()
        {
            // Fast path once credentials are set; the second check inside the lock stops two
            // concurrent first callers from both assigning them.
            if (_vapidListo) return;

            lock (_vapidLock)
            {
                if (_vapidListo) return;

                // Keys and subject are read from the store only on this first call and stay on the
                // client for the life of this instance.
                _pushClient.DefaultAuthentication = new Lib.Net.Http.WebPush.Authentication.VapidAuthentication(
                    _vapid.ObtenerClavePublica(),
                    _vapid.ObtenerClavePrivada())
                {
                    Subject = _vapid.ObtenerSubject()
                };
                _vapidListo = true;
            }
        }

        /// <summary>
        /// Le manda una push a cada dispositivo suscripto.
        /// Las suscripciones vencidas (el push service responde 404/410) se dan de
        /// baja solas; el usuario tendrá que reactivar las notificaciones ahí.
        /// </summary>
        /// <param name="endpointDelDispositivo">
        /// Endpoint del dispositivo que pregunta: la respuesta marca cuál es "este".
        /// </param>
        public async Task<WebPushTestResultDTO> ProbarAsync(
            string alias,
            int userId,
            string endpointDelDispositivo,
            CancellationToken ct = default)
        {
            var resultado = new WebPushTestResultDTO();

            if (string.IsNullOrWhiteSpace(alias) || userId <= 0)
            {
                resultado.Error = "Usuario o alias inválido.";
                return resultado;
            }

            _vapid.ObtenerClavePublica();
            // Without configured VAPID keys the test stops before reading subscriptions, so
            // Suscripciones keeps its default.
            if (!_vapid.EstaConfigurado())
            {
                resultado.Error = "El servidor no pudo generar las claves VAPID.";
                return resultado;
            }

            var suscripciones = _subscriptions.ObtenerPorUsuario(alias, userId);
            resultado.Suscripciones = suscripciones.Count;
            // Ordinal comparison requires the exact stored endpoint; a blank endpoint never counts
            // as registered.
            resultado.EsteDispositivoRegistrado = !string.IsNullOrWhiteSpace(endpointDelDispositivo)
                && suscripciones.Any(d => string.Equals(d.Endpoint, endpointDelDispositivo, StringComparison.Ordinal));

            // Zero subscriptions returns early with Success left false and no Destinos.
            if (suscripciones.Count == 0)
            {
                resultado.Error = "El servidor no tiene ningún dispositivo registrado para este usuario. Volvé a activar las notificaciones.";
                return resultado;
            }

            // The fixed test payload has its own tag, so a test notification replaces an earlier
            // test, not a chat notification.
            var payload = JsonSerializer.Serialize(new
            {
                titulo = "MelvaZa",
                cuerpo = "Notificación de prueba: si ves esto, los avisos de chat te van a llegar.",
                url = "/crm/chat",
                tag = "crm-push-test"
            }, PayloadJson);

            ConfigurarVapid();
            foreach (var sub in suscripciones)
            {
                ct.ThrowIfCancellationRequested();
                // Unlike the real sends, each device's outcome is kept; expired endpoints are
                // still removed from the store during the test.
                var (entregado, detalle) = await EnviarAsync(alias, sub, payload, ct);

                resultado.Destinos.Add(new WebPushTestDestinoDTO
                {
                    PushService = HostDe(sub.Endpoint),
                    UserAgent = sub.UserAgent,
                    EsEsteDispositivo = string.Equals(sub.Endpoint, endpointDelDispositivo, StringComparison.Ordinal),
                    Entregado = entregado,
                    Detalle = detalle
                });
            }

            // Success needs at least one accepted device; when some fail, each Detalle explains
            // its device.
            resultado.Success = resultado.Destinos.Any(d => d.Entregado);
            if (!resultado.Success)
                resultado.Error = "Ningún push service aceptó la notificación. Revisá el detalle por dispositivo.";

            return resultado;
        }

        /// <summary>
        /// Le manda una push a un endpoint concreto y devuelve si fue aceptada.
        /// Es compartido entre el envío real y la prueba.
        /// </summary>
        private async Task<(bool Entregado, string Detalle)> EnviarAsync(
            string alias,
            WebPushSubscriptionRecord sub,
            string payloadJson,
            CancellationToken ct)
        {
            // Los dispositivos de la app no usan la red de push de los navegadores:
            // el envío va por FCM.
            if (PushFcm.EsDeApp(sub.Endpoint))
            {
                // A TokenVencido result deletes the endpoint, as a 404 or 410 does for browser
                // subscriptions.
                var resultadoFcm = await _fcm.EnviarAsync(sub.Endpoint, alias, payloadJson, ct);
                if (resultadoFcm.TokenVencido) _subscriptions.EliminarEndpoint(alias, sub.Endpoint);
                return (resultadoFcm.Entregado, resultadoFcm.Detalle);
            }

            var subscription = new PushSubscription
            {
                Endpoint = sub.Endpoint
            };
            // The stored P256dh and Auth keys let the library encrypt the payload for that browser
            // subscription.
            subscription.SetKey(PushEncryptionKeyName.P256DH, sub.P256dh);
            subscription.SetKey(PushEncryptionKeyName.Auth, sub.Auth);

            // Every message shares the same Topic whether chat or test, and High urgency asks the
            // push service to deliver promptly.
            var mensaje = new PushMessage(payloadJson)
            {
                // Topic reemplaza mensajes sin entregar del mismo transporte;
                // el tag del SW es quien decide notificación nueva vs reemplazo.
                Topic = "crm-chat",
                Urgency = PushMessageUrgency.High
            };

            try
            {
                // True means the push service accepted the message, not that the device displayed
                // it.
                await _pushClient.RequestPushMessageDeliveryAsync(subscription, mensaje, ct);
                return (true, "Aceptada por el push service.");
            }
            catch (PushServiceClientException ex) when (ex.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                // A 404 or 410 means the endpoint no longer exists, so it is removed and later
                // notifications skip it.
                _subscriptions.EliminarEndpoint(alias, sub.Endpoint);
                return (false, "Suscripción vencida: se dio de baja, hay que reactivar en ese dispositivo.");
            }
            catch (PushServiceClientException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // A 401 or 403 keeps the subscription and logs an error; only the first 80
                // endpoint characters reach the log.
                MyLogger.logger.Error(ex, "[WebPush] {Estado} en {Endpoint}: la suscripción no coincide con el par VAPID actual",
                    (int)ex.StatusCode, TruncarEndpoint(sub.Endpoint));
                return (false, $"Rechazada ({(int)ex.StatusCode}): la suscripción no coincide con las claves del servidor. Hay que reactivar en ese dispositivo.");
            }
            catch (PushServiceClientException ex)
            {
                // Other status codes are reported by number, and the subscription is kept.
                MyLogger.logger.Warning(ex, "[WebPush] Falló el envío a {Endpoint}", TruncarEndpoint(sub.Endpoint));
                return (false, $"El push service respondió {(int)ex.StatusCode}.");
            }
            catch (Exception ex)
            {
                // Any other exception, such as an HttpClient timeout after 15 seconds, counts as
                // not delivered with its message as Detalle; the subscription is kept.
                MyLogger.logger.Warning(ex, "[WebPush] Falló el envío a {Endpoint}", TruncarEndpoint(sub.Endpoint));
                return (false, ex.Message);
            }
        }

        private static string Recortar(string texto, int max)
        {
            // For max of at least 1 the result is never longer than max characters.
            return texto.Length <= max ? texto : texto[..(max - 1)] + "…";
        }

        private static string TruncarEndpoint(string endpoint)
        {
            // Unlike Recortar, this keeps all 80 characters before appending the ellipsis, so a
            // long endpoint logs as 81.
            return endpoint.Length <= 80 ? endpoint : endpoint[..80] + "…";
        }

        /// <summary>Solo el host del push service, sin los tokens de la URL.</summary>
        private static string HostDe(string endpoint)
        {
            if (PushFcm.EsDeApp(endpoint)) return "FCM (app)";
            return System.Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? uri.Host : "desconocido";
        }

        /// <summary>
        /// Camel-case naming only changes PascalCase members; the anonymous payload members are
        /// already lower-case and serialize as written.
        /// </summary>
        private static readonly JsonSerializerOptions PayloadJson = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// One static HttpClient is shared by every instance's PushServiceClient; its 15-second
        /// timeout bounds each delivery attempt.
        /// </summary>
        private static readonly HttpClient PushHttp = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }
}
