using System.Collections.Concurrent;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Services.CRM;
using SabioAPI.Services.CRM.AgentesIA;
using Comunes;

namespace SabioAPI.Services.WhatsApp
{ 
    /// <summary>
    /// Procesa los eventos de WhatsApp que llegan desde Zernio: registra los mensajes entrantes en la conversación
    /// correspondiente y actualiza el estado de entrega de los mensajes que la empresa envía.
    /// </summary>
    public partial class ZernioInboxService : IZernioInboxService
    {
        private readonly ICRMTicketsService _crm;
        private readonly IZernioApiClient _zernio;
        private readonly IBandejaWhatsAppService _bandeja;
        private readonly IZernioHealthState _salud;
        private readonly ICrmWebPushService _webPush;
        private readonly ICrmMediaStorageService _media;
        private readonly ICrmCanales _canales;
        private readonly ICrmComentariosStore _comentarios;
        private readonly ICrmPlantillasService _plantillas;
        private readonly SelrovikWhatsAppService _selrovik;
        private readonly ICrmCierre _cierre;
        private readonly ICrmTriage _triage;
        private readonly ICrmAgentesIAAtencion _agentesIA;
        private readonly ICrmAnuncios _anuncios;

        public ZernioInboxService(
            ICRMTicketsService crm,
            IZernioApiClient zernio,
            IBandejaWhatsAppService bandeja,
            IZernioHealthState salud,
            ICrmWebPushService webPush,
            ICrmPlantillasService plantillas,
            SelrovikWhatsAppService selrovik,
            ICrmMediaStorageService media,
            ICrmCanales canales,
            ICrmComentariosStore comentarios,
            ICrmCierre cierre,
            ICrmTriage triage,
            ICrmAgentesIAAtencion agentesIA,
            ICrmAnuncios anuncios)
        {
            _agentesIA = agentesIA;
            _anuncios = anuncios;
            _cierre = cierre;
            _triage = triage;
            _media = media;
            _canales = canales;
            _comentarios = comentarios;
            _plantillas = plantillas;
            _selrovik = selrovik;
            _crm = crm;
            _zernio = zernio;
            _bandeja = bandeja;
            _salud = salud;
            _webPush = webPush;
        }

        /// <summary>
        /// Evitamos contestar dos veces un mismo mensaje cuando Zernio lo reintenta (dos notificaciones
        /// para el mismo id): nos quedamos con el primero que llega.
        /// </summary>
private static readonly ConcurrentDictionary<string, DateTime> ProcesadosRecientes = new();

/// <summary>
/// Cuánto recordamos un mensaje ya procesado. Cubre los reintentos de Zernio sin dejar crecer el
/// diccionario para siempre.
/// </summary>
private static readonly TimeSpan VentanaDedupe = TimeSpan.FromMinutes(10);

/// <summary>
/// Para no repetir el aviso por cada evento: un mensaje por alias mientras sigue mal configurado alcanza.
/// </summary>
private static readonly ConcurrentDictionary<string, byte> EmpresasAvisadasSinCanal = new(StringComparer.OrdinalIgnoreCase);

public const string EventoAutomatico = "whatsapp.automatic_event";
        /// <summary>
        /// An empty or missing id counts as new every time, since there is nothing to dedupe on.
        /// The first caller to add an id wins; later calls within the window get false.
        /// </summary>
        private static bool RegistrarComoProcesado(string? mensajeId)
        {
            if (string.IsNullOrWhiteSpace(mensajeId))
            {
                return true;
            }

            var ahora = DateTime.UtcNow;
            // Expired entries are swept on each call, so the dictionary only holds ids seen in the
            // last ten minutes. Enumerating a ConcurrentDictionary while removing from it is
            // allowed and does not throw.
            foreach (var viejo in ProcesadosRecientes)
            {
                if (ahora - viejo.Value > VentanaDedupe)
                {
                    ProcesadosRecientes.TryRemove(viejo.Key, out _);
                }
            }

            // TryAdd is atomic, so of two concurrent deliveries of the same id only one returns
            // true.
            return ProcesadosRecientes.TryAdd(mensajeId, ahora);
        }

        /// <summary>
        /// Serializa el procesamiento por conversación. Los webhooks llegan al mismo tiempo y sin esto dos
        /// mensajes muy seguidos alcanzaban a abrir dos tickets: el segundo miraba «¿hay un ticket abierto?»
        /// antes de que el primero hubiera creado el suyo.
        /// </summary>
        private static readonly CandadoPorClave TurnosConversacion = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// El Automatic Event no empieza conversaciones, así que no busca a nadie ni crea nada:
        /// la orden automática ya entró como un mensaje y el ticket existe. Solo pega los datos del
        /// clic al ticket de esa conversación, para que la redacción viaje con el mismo contexto que
        /// cualquier lead que escribió primero.
        /// </summary>
        private async Task<bool> ProcesarEventoAutomaticoAsync(
            string alias, ZernioWebhookEventoDTO evento, CancellationToken ct)
        {
            // A disabled or blank alias returns false so the event stays queued and is retried
            // once the channel is enabled.
            if (string.IsNullOrWhiteSpace(alias) || !_zernio.ParaAlias(alias).Habilitado)
            {
                return false;
            }

            // Without a click id or conversation there is nothing to attach, so the event is
            // settled as done.
            if (string.IsNullOrWhiteSpace(evento.CtwaClid) ||
                string.IsNullOrWhiteSpace(evento.ConversationId))
            {
                return true;
            }

            var cuentaActual = await _zernio.ParaAlias(alias).ResolverCuentaAsync(ct);
            var cuentaEvento = evento.AccountId ?? evento.Account?.Cuenta;
            if (string.IsNullOrWhiteSpace(cuentaEvento) ||
                string.IsNullOrWhiteSpace(cuentaActual))
            {
                // When either account is unknown and the API key is shared with another alias, the
                // event may belong to that other company, so it is dropped. With a key of its own,
                // the alias keeps the event.
                if (ClaveCompartida(alias))
                    return true;
            }
            else if (!string.Equals(cuentaEvento, cuentaActual,
                         StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // This is reached only when the accounts match, or when one is unknown and the key is
            // not shared.
            await _anuncios.CompletarClicAsync(alias, evento, ct);
            return true;
        }

        /// <summary>
        /// Returns true when this alias has no key of its own, or when another alias uses the same
        /// key. Aliases compare case-insensitively, but keys compare exactly.
        /// </summary>
        private bool ClaveCompartida(string alias)
        {
            var canales = _canales.Todos();
            var propia = canales
                .FirstOrDefault(c => string.Equals(c.Alias, alias, StringComparison.OrdinalIgnoreCase))?
                .ApiKey;
            return string.IsNullOrWhiteSpace(propia) || canales.Any(c =>
                !string.Equals(c.Alias, alias, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.ApiKey, propia, StringComparison.Ordinal));
        }

        /// <returns>
        /// `true` si el evento ya se resolvió (se guardó o quedó descartado a propósito) y no hay que
        /// volver a intentarlo. `false` solo cuando falló de forma transitoria y el mensajero debe
        /// reprocesarlo: así un string vacío o un error pasajero no pierden el mensaje del cliente.
        /// </returns>
        public async Task<bool> ProcesarEventoAsync(string alias, ZernioWebhookEventoDTO evento, CancellationToken ct = default)
        {
            // El Automatic Event dispara el anuncio al que pertenece la cuenta.
            // No responde consultas normales ni mensajes huérfanos en esta etapa.
            if (string.Equals(evento.Event?.Trim(), EventoAutomatico, StringComparison.OrdinalIgnoreCase))
            {
                return await ProcesarEventoAutomaticoAsync(alias, evento, ct);
            }

            var mensaje = evento.Message;
            var esComentario = evento.Comment is not null;
            // An event with no reaction, no comment and no message conversation is settled without
            // doing anything.
            if (evento.Reaction is null && !esComentario &&
                (mensaje is null || string.IsNullOrWhiteSpace(mensaje.ConversationId)))
            {
                return true;
            }

            // The platform falls back to WhatsApp when no part of the event names it, so that
            // check is the default.
            var plataforma = (mensaje?.Platform
                ?? evento.Comment?.Platform
                ?? evento.Account?.Platform
                ?? "whatsapp").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(alias) || !_zernio.ParaAlias(alias).Habilitado)
            {
                // Un canal que llega hasta acá sin estar habilitado es un error de configuración, y callado
                // queda como si nunca hubiera llegado. Avisamos una sola vez por empresa, para que el log lo
                // muestre sin ahogarlo con un mensaje por cada evento.
                if (EmpresasAvisadasSinCanal.TryAdd(alias ?? string.Empty, 0))
                {
                    MyLogger.logger.Warning(
                        "[Zernio] La empresa {Alias} no tiene el canal del CRM prendido: sus eventos quedan en espera",
                        alias);
                }
                // False keeps the event pending, so it is not lost while the channel is off.
                return false;
            }

            // Once the alias works again it is cleared, so a later misconfiguration logs again.
            EmpresasAvisadasSinCanal.TryRemove(alias, out _);
            var cliente = _zernio.ParaAlias(alias);

            // Cada empresa tiene su número propio. Si el evento viene de otro número al que este alias responde, lo ignoramos: antes se guardaba en la conversación
            // y se le disparaban respuestas automáticas a un número que no es el suyo.
            var cuentaEvento = evento.Account?.Cuenta;
            if (plataforma == "whatsapp")
            {
                var cuenta = await cliente.ResolverCuentaAsync(ct);
                if (string.IsNullOrWhiteSpace(cuentaEvento) || string.IsNullOrWhiteSpace(cuenta))
                {
                    // Con shared_api_key Zernio puede avisarnos aunque la cuenta no sea nuestra. Miramos si
                    // hay otra empresa con la misma clave antes de saltar.
                    if (ClaveCompartida(alias)) return true;
                }
                else if (!string.Equals(cuentaEvento, cuenta, StringComparison.OrdinalIgnoreCase))
                {
                    // Un evento de una cuenta ajena no entra al CRM ni se contesta.
                    // El mensajero lo da por procesado en vez de dejarlo pendiente.
                    return true;
                }
            }
            else
            {
                // En redes basta con que la cuenta sea una de las registradas para el alias. Ignoramos las de
                // un alias ajeno y, como en WhatsApp, el mensajero da estos eventos por procesados en vez de
                // reintentarlos. La cuenta de Threads solo vale para comentarios.
                var canal = _canales.Obtener(alias);
                var cuentas = canal?.CuentasRedes;
                // An event with no account id, or an alias with no social accounts, is treated as
                // foreign. A Threads account only matches comments.
                var esDeMiCuenta = !string.IsNullOrWhiteSpace(cuentaEvento)
                    && cuentas is not null
                    && cuentas.Any(r => string.Equals(r.Value, cuentaEvento, StringComparison.OrdinalIgnoreCase)
                        && (esComentario || !string.Equals(r.Key, "threads", StringComparison.OrdinalIgnoreCase)));
                if (!esDeMiCuenta)
                {
                    return true;
                }
            }

            switch (evento.Event?.Trim().ToLowerInvariant())
            {
                case "message.delivered":
                    // Delivery, read and failure events are assumed to carry a message. The
                    // null-forgiving operator means a missing one throws here.
                    await AplicarEstadoAsync(alias, mensaje!, "entregado", null, ct);
                    return true;
                case "message.read":
                    await AplicarEstadoAsync(alias, mensaje!, "leido", null, ct);
                    return true;
                case "message.failed":
                    // Si el mensaje no llega al dueño guardamos su motivo en lugar de dejar el
                    // globo con una tilde de error sin explicación.
                    await AplicarEstadoAsync(alias, mensaje!, "fallido", DescribirError(evento.Error), ct);
                    return true;
                case "reaction.received":
                    AplicarReaccion(alias, evento.Reaction);
                    return true;
                case "message.edited":
                    await AplicarEdicionAsync(alias, evento, ct);
                    return true;
                case "comment.received":
                    await AplicarComentarioAsync(alias, plataforma, evento, ct);
                    return true;
                default:
                    // Unknown event types without a message are settled. Those with a message fall
                    // through and are stored as incoming.
                    if (mensaje is null) return true;
                    break;
            }

            // Si Zernio reintenta un mensaje que ya guardamos (su evento no llegó a tiempo) lo ignoramos
            // para no mostrarlo dos veces ni volver a enviarle respuestas automáticas.
            var mensajeId = mensaje.Id ?? mensaje.PlatformMessageId;
            // Dedupe runs after the status branches, so receipts for one message id never block
            // one another.
            if (!RegistrarComoProcesado(mensajeId))
            {
                return true;
            }

            // Dos mensajes de una conversación nueva pueden llegar casi de golpe. Sin este candado cada
            // evento hacía su propio «buscar chat abierto → no hay → crear»: los dos veían nada y
            // se abrían dos chats duplicados. Ahora entran de a uno por conversación, y el segundo
            // encuentra el que ya creó el primero.
            try
            {
                using var turno = await TurnosConversacion.TomarAsync(mensaje.ConversationId, ct);
                await ProcesarMensajeAsync(alias, evento, mensaje, ct);
                return true;
            }
            catch
            {
                // No nos quedamos con el registro: así el reintento de Zernio vuelve a procesar el mensaje.
                if (!string.IsNullOrWhiteSpace(mensajeId))
                {
                    // The id is released before rethrowing. Otherwise the retry would be dropped
                    // as a duplicate within the ten-minute window.
                    ProcesadosRecientes.TryRemove(mensajeId, out _);
                }
                throw;
            }
        }

        private async Task AplicarEdicionAsync(
            string alias,
            ZernioWebhookEventoDTO evento,
            CancellationToken ct)
        {
            // Zernio informa correcciones tanto de mensajes que llegaron como de respuestas
            // que salieron desde la empresa.
            var mensaje = evento.Message;
            var texto = ContenidoMensajeWhatsApp.Describir(mensaje)?.Texto;
            if (string.IsNullOrWhiteSpace(texto))
            {
                return;
            }

            // The previous text is the last history entry that has non-blank text.
            var anterior = evento.EditHistory?.LastOrDefault(h => !string.IsNullOrWhiteSpace(h.Text))?.Text?.Trim();
            // The edit time falls back to the event timestamp and then to the local clock, always
            // in local time.
            var editadoEn = (evento.EditedAt ?? evento.Timestamp)?.ToLocalTime() ?? DateTime.Now;

            var ids = new[] { mensaje.Id, mensaje.PlatformMessageId };
            // Both Zernio and platform ids are tried because either one may be the stored key.
            var detalleId = _media.BuscarDetallePorIdMensaje(alias, ids);
            if (detalleId.HasValue)
            {
                // The ticket is only updated when the message is linked to a detail. The inbox is
                // notified either way.
                await _crm.EditarMensajeAsync(alias, detalleId.Value, texto, anterior, editadoEn);
            }

            await _bandeja.AvisarEdicionMensajeAsync(alias, mensaje.ConversationId, ids, new MensajeEditadoChatDTO
            {
                Texto = texto,
                TextoAnterior = anterior,
                EditadoEn = editadoEn
            }, ct);
        }

        /// <summary>
        /// Guarda el estado de entrega del mensaje y lo avisa a la bandeja. Si WhatsApp lo rechaza y el
        /// mensaje pertenece a un ticket, registra el fallo de entrega.
        /// </summary>
        /// <remarks>
        /// Un fallido debe llegar al ticket una sola vez; si ya estaba registrado, no lo volvemos a
        /// informar.
        /// </remarks>
        private async Task AplicarEstadoAsync(
            string alias,
            ZernioWebhookMensajeDTO mensaje,
            string estado,
            string? error,
            CancellationToken ct)
        {
            var ids = new[] { mensaje.Id, mensaje.PlatformMessageId };
            // The prior state is read before saving. Once saved, the new failed state would hide
            // whether this is the first failure.
            var falloPrevio = _media.LeerEstadosMensajes(alias, ids)
                .Values.Any(e => e.Estado == "fallido");
            var registro = _media.GuardarEstadoMensaje(alias, ids, estado, error, null);
            _bandeja.AvisarEstadoMensaje(alias, ids, registro);
            // Only the first failure for these ids reaches the ticket. Repeated failed events only
            // refresh the inbox.
            if (estado != "fallido" || falloPrevio)
            {
                return;
            }

            var detalleId = _media.BuscarDetallePorIdMensaje(alias, ids);
            if (detalleId.HasValue)
            {
                await _crm.RegistrarFalloEntregaAsync(alias, detalleId.Value, error ?? "WhatsApp no informó el motivo.");
            }
        }

        /// <summary>Un comentario que dejan en un post o un aviso. Solo guardamos los de personas: los que salen de la propia cuenta son los nuestros con las respuestas que mandamos desde el CRM, y volver a guardarlos no tiene sentido.</summary>
        private async Task AplicarComentarioAsync(
            string alias, string plataforma, ZernioWebhookEventoDTO evento, CancellationToken ct)
        {
            var comentario = evento.Comment!;
            // A comment with no id cannot be deduped or answered, so it is skipped.
            if (string.IsNullOrWhiteSpace(comentario.Id) || (comentario.Author?.IsOwnAccount ?? false))
            {
                return;
            }

            var dto = new ComentarioRedDTO
            {
                Id = comentario.Id,
                Plataforma = plataforma,
                CuentaId = evento.Account?.Cuenta,
                // Facebook lo trae como platformPostId, que es el que Zernio usa para responderlo.
                PostId = comentario.PostId ?? comentario.PlatformPostId ?? evento.Post?.Id ?? evento.Post?.PlatformPostId ?? string.Empty,
                Texto = comentario.Text,
                AutorId = comentario.Author?.Id,
                AutorNombre = comentario.Author?.Name,
                AutorUsuario = comentario.Author?.Username,
                AutorFoto = comentario.Author?.Picture,
                Fecha = comentario.CreatedAt?.ToLocalTime() ?? evento.Timestamp?.ToLocalTime() ?? DateTime.Now,
                EsRespuesta = comentario.IsReply,
                PostTexto = evento.Post?.Content,
                PostImagen = evento.Post?.ImageUrl,
                PostLink = evento.Post?.Permalink
            };

            // Un webhook reintentado no vuelve a sonar ni a mandar la notificación.
            if (!_comentarios.Agregar(alias, dto))
            {
                return;
            }

            _bandeja.AvisarComentario(alias, dto);

            // A failed push is only logged, because the comment is already stored and shown.
            try
            {
                var autor = dto.AutorUsuario is { Length: > 0 } u ? "@" + u : (dto.AutorNombre ?? "Alguien");
                await _webPush.NotificarAgentesAsync(alias,
                    $"Comentario en {NombreRed(plataforma)}", $"{autor}: {dto.Texto}",
                    "/crm/chat?vista=redes", "crm-comentario-" + dto.Id, ct);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "[Zernio] No se pudo avisar el comentario {Comentario}", dto.Id);
            }
        }

        private static string NombreRed(string plataforma) => plataforma switch
        {
            "instagram" => "Instagram",
            "facebook" => "Facebook",
            "threads" => "Threads",
            "tiktok" => "TikTok",
            _ => plataforma
        };

        /// <summary>
        /// `reaction.received` reemplaza la reacción anterior. Un emoji vacío significa que el
        /// cliente la quitó y la burbuja debe volver a su estado sin corazón.
        /// </summary>
        private void AplicarReaccion(string alias, ZernioWebhookReaccionDTO? reaccion)
        {
            if (reaccion is null) return;
            var ids = new[] { reaccion.MessageId, reaccion.PlatformMessageId };
            // The action "removed" and a missing emoji both save an empty string, which clears the
            // reaction.
            var emoji = string.Equals(reaccion.Action, "removed", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : reaccion.Emoji ?? string.Empty;
            // A null state leaves the delivery status untouched; only the reaction changes.
            var registro = _media.GuardarEstadoMensaje(alias, ids, null, null, emoji);
            _bandeja.AvisarEstadoMensaje(alias, ids, registro);
        }

        /// <summary>
        /// El error de WhatsApp trae el significado aparte del código: «131026» no le dice nada
        /// a quien tiene adelante el mensaje sin entregar, mientras «no está en WhatsApp» sí.
        /// Le agregamos el número por si soporte lo pide.
        /// </summary>
        private static string? DescribirError(ZernioWebhookErrorDTO? error)
        {
            if (error is null)
            {
                return null;
            }

            var mensaje = error.Explanation ?? error.Message ?? error.Title;
            // A code is appended only when it is positive. For example, code 131026 gives "text
            // (código 131026)".
            return error.Code is > 0 ? $"{mensaje} (código {error.Code})" : mensaje;
        }

        /// <summary>
        /// Un mensaje de la conversación: si es un chat de Selrovik lo atiende él; si no, entra a la bandeja y,
        /// cuando es del cliente, se toma como respuesta a la encuesta de cierre o avisa a los agentes, dispara la
        /// plantilla de primer contacto a un chat sin ticket y lo pasa a los agentes IA o al triage.
        /// </summary>
        private async Task ProcesarMensajeAsync(
            string alias, ZernioWebhookEventoDTO evento, ZernioWebhookMensajeDTO mensaje, CancellationToken ct)
        {
            if (_selrovik.Atender(alias, evento)) return;

            var chat = await _bandeja.AplicarMensajeAsync(alias, evento, ct);
            if (chat is null || !mensaje.EsEntrante) return;

            var texto = ContenidoMensajeWhatsApp.Describir(mensaje)?.Texto ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(chat.ConversacionId) &&
                await _cierre.TomarRespuestaEncuestaAsync(alias, chat.ConversacionId, texto, mensaje.Metadata?.InteractiveId, ct))
            {
                return;
            }

            await _webPush.NotificarMensajeEntranteAsync(alias, chat, ct);
            if (chat.TicketNumero is null)
            {
                await DispararPlantillasDePrimerContactoAsync(alias, chat, ct);
            }

            if (!await _agentesIA.EncolarAsync(alias, chat, mensaje.Id ?? mensaje.PlatformMessageId))
            {
                _triage.Encolar(alias, chat.ChatId, chat.ConversacionId);
            }
        }

        /// <summary>
        /// Dispara la plantilla de primer contacto que configuró la empresa: la de fuera de horario o la
        /// de mensaje entrante sin ticket.
        /// </summary>
        private async Task DispararPlantillasDePrimerContactoAsync(
            string alias, QuataTia.DTOs.CRM.ChatBandejaDTO chat, CancellationToken ct)
        {
            try
            {
                var cfg = await _plantillas.ObtenerConfigAsync(alias);
                if (!cfg.Activo)
                {
                    return;
                }

                // The choice uses local time against the company's schedule.
                var codigo = _plantillas.EstaFueraDeHorario(cfg, DateTime.Now)
                    ? "FueraDeHorario"
                    : "MensajeEntranteSinTicket";

                // Sin ticket todavia, asi que el contexto del cliente viaja en la plantilla misma.
                await _plantillas.DispararSinTicketAsync(
                    alias, codigo, chat.ChatId, chat.ConversacionId, chat.Telefono,
                    new CrmPlantillaContexto(chat.Nombre), ct);
            }
            catch (Exception ex)
            {
                // A template failure is logged and never propagates, so the incoming message is
                // still saved.
                MyLogger.logger.Error(ex,
                    "[Zernio] Falló la plantilla de primer contacto del chat {Chat}", chat.ChatId);
            }
        }
    }
}
