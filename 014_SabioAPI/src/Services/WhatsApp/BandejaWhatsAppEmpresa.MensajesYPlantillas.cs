using System.Collections.Concurrent;
using System.Globalization;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using SabioAPI.Services.CRM;
using SabioAPI.Services.CRM.AgentesIA;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// Bandeja en vivo del CRM: proyecta los eventos de Zernio a <see cref="ChatBandejaDTO"/> y
    /// los publica a los usuarios suscriptos del CRM. Hay un solo canal para toda la empresa:
    /// solo el alias configurado como canal del CRM recibe avisos.
    /// </summary>
    internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
    {
        public async Task<ChatBandejaDTO?> AplicarMensajeAsync(string alias, ZernioWebhookEventoDTO evento, CancellationToken ct = default)
        {
            ZernioWebhookMensajeDTO? mensaje = evento.Message;
            if (mensaje is null) return null;

            ContenidoWhatsApp? contenido = ContenidoMensajeWhatsApp.Describir(mensaje);
            if (contenido is null) return null;

            // El participante identifica el contacto; el id de la conversación queda para
            // comandos contra ella (etiquetar, transferir, cambiar estado).
            string? participante = evento.Conversation?.ParticipantId;

            // Si la conversación viene sin el participante, en un entrante se usa el remitente
            // del propio mensaje: número en whatsapp, id en las demás plataformas.
            if (string.IsNullOrWhiteSpace(participante) && mensaje.EsEntrante)
                participante = mensaje.Sender?.PhoneNumber ?? mensaje.Sender?.Id;

            if (string.IsNullOrWhiteSpace(participante)) return null;

            // The platform key is lowercased because later checks compare it literally
            // ("instagram", "facebook", WhatsApp). Missing platforms fall back to the account's,
            // then to WhatsApp.
            string clave = (mensaje.Platform ?? evento.Account?.Platform ?? PlataformaWhatsApp).ToLowerInvariant();
            // Only WhatsApp participants are phone numbers, so only they get normalized. On other
            // platforms this stays null.
            string? participanteInterno = EsWhatsApp(clave) ? TelefonoWhatsApp.Normalizar(participante) : null;

            // Los mensajes del propio número de la empresa no entran a la bandeja.
            if (EsWhatsApp(clave) && EsDeSelrovik(alias, mensaje.ConversationId, participanteInterno))
                return null;

            // The state must exist before origin, name and timer are updated, so lookup or
            // creation comes first.
            ChatEstado estado = ObtenerOCrearEstado(participante, participanteInterno, mensaje.ConversationId, clave);
            estado.Plataforma = clave;
            estado.CuentaProveedor = evento.Account?.Cuenta ?? estado.CuentaProveedor;
            if (mensaje.EsEntrante)
            {
                string? origen = CrmOrigenLead.DeMensaje(evento.Metadata) ?? CrmOrigenLead.DeMensaje(mensaje.Metadata);
                if (origen is not null) estado.Origen = origen;
                else if (estado.Origen is null)
                    // Escribió por privado después de que se le contestara un comentario en
                    // Instagram/Facebook: el origen es ese comentario.
                    estado.Origen = OrigenPorComentario(clave, participante, evento.Conversation?.ParticipantName ?? mensaje.Sender?.Name);
            }

            // Se recuerda la cuenta del proveedor a la que pertenece la conversación.
            ZernioApiClient.RecordarCuenta(estado.ConversacionId ?? mensaje.ConversationId, estado.CuentaProveedor);

            // Read before EsperaAtencion is overwritten below.
            // AsegurarTicketPorRespuestaExternaAsync needs to know whether the chat was waiting
            // before this reply.
            bool esperabaAntes = estado.EsperaAtencion;
            bool mio = !mensaje.EsEntrante;

            estado.UltimoMensaje = contenido.Texto;
            // Falls back from the send time to the event time to now, and is kept in local time
            // like the rest of the chat dates.
            estado.UltimoMensajeFecha = (mensaje.SentAt ?? evento.Timestamp ?? DateTime.UtcNow).ToLocalTime();
            estado.UltimoMensajeMio = mio;
            estado.UltimoMensajeId = mensaje.Id;

            if (!string.IsNullOrWhiteSpace(mensaje.ConversationId))
                estado.ConversacionId = mensaje.ConversationId;

            // El cronómetro mide cuánto lleva el último mensaje esperando a que alguien responda:
            // se enciende cuando entra uno del cliente y se apaga cuando se contesta.
            estado.EsperaAtencion = !mio;

            // El nombre del mensaje va antes que el de la conversación: un eco del negocio no
            // trae a la persona y Zernio ya lo nombró por el número de la cuenta.
            string? nombre = mio ? evento.Conversation?.ParticipantName : mensaje.Sender?.Name ?? evento.Conversation?.ParticipantName;
            if (!string.IsNullOrWhiteSpace(nombre)) estado.Nombre = nombre;
            // Solo en entrantes: el perfil se lee del cliente, vía mensaje.
            if (mensaje.EsEntrante && !string.IsNullOrWhiteSpace(mensaje.Sender?.Picture))
                estado.FotoUrl = mensaje.Sender.Picture;

            if (mio)
            {
                // Un mensaje saliente del negocio se avisa a la atención de los agentes IA.
                using (IServiceScope scope = _scopeFactory.CreateScope())
                {
                    var atencion = scope.ServiceProvider.GetService<ICrmAgentesIAAtencion>();
                    // The service is optional: GetService may return null and then nothing is
                    // notified. The scope is disposed right after the call.
                    atencion?.SalienteDelNegocio(alias, estado.Clave, clave, mensaje.Text, [mensaje.Id, mensaje.PlatformMessageId]);
                }

                // El agente puede escribir en el chat sin abrir el ticket (en Zernio y/o desde WhatsApp):
                // si el chat corresponde a un contacto con ticket asignado, se lo deja atendido como si
                // lo hubiera abierto.
                await AsegurarTicketPorRespuestaExternaAsync(alias, estado, mensaje, esperabaAntes, ct);
            }

            // The CRM index is needed to project the chat with its account and ticket data before
            // publishing.
            IndiceCrm indice = await ObtenerIndiceAsync(alias, ct: ct);
            ChatBandejaDTO dto = Proyectar(alias, estado, indice);

            // Every published event bumps the shared version so subscribers can order events and
            // notice gaps.
            Interlocked.Increment(ref _version);
            Publicar(new BandejaEventoDTO
            {
                Version = Interlocked.Read(ref _version),
                ChatId = estado.Clave,
                Chat = dto
            });

            // The snapshot is persisted after publishing. A failure in projection above leaves the
            // snapshot unwritten.
            PersistirSnapshot();
            return dto;
        }

        public async Task SilenciarPorCierreTicketAsync(string alias, int cuentaNumint, CancellationToken ct = default)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias)) return;

            IndiceCrm indice = await ObtenerIndiceAsync(alias, ct: ct);
            List<ChatEstado> chats = ChatsDeLaCuenta(alias, cuentaNumint, indice);
            ChatEstado? porCuenta = BuscarPorCuenta(alias, cuentaNumint);
            if (porCuenta is not null && !chats.Contains(porCuenta))
                chats.Add(porCuenta);

            // El cierre cambia el índice del CRM: se vuelve a leer en el próximo uso.
            _indices.TryRemove(alias, out _);
            if (chats.Count == 0) return;

            foreach (ChatEstado chat in chats)
            {
                chat.EsperaAtencion = false;
                // Silenced from the moment of closure. The wait timer is also cleared so the chat
                // stops showing as pending.
                chat.SilenciadoHasta = DateTime.Now;
                CerrarCicloPlantillas(chat);
            }

            // Persisted once for all chats before any publish. The awaits below can then no longer
            // leave some chats changed but unsaved.
            PersistirSnapshot();
            foreach (ChatEstado chat in chats)
                await PublicarCambioAsync(alias, chat, ct);
        }

        public async Task<string?> RechazarAsync(string alias, string chatId, bool rechazar, CancellationToken ct = default)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias))
                return "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.";

            ChatEstado? estado = BuscarPorChat(chatId);
            if (estado is null)
                return "El chat no está en la bandeja. Refrescá la pantalla e intentá de nuevo.";

            estado.Rechazado = rechazar;
            // Rejecting always clears the wait. Un-rejecting restores it only if the last message
            // was the customer's.
            estado.EsperaAtencion = !rechazar && !estado.UltimoMensajeMio;
            PersistirSnapshot();
            await PublicarCambioAsync(alias, estado, ct);
            return null;
        }

        // ── Plantillas enviadas en el ciclo de la charla ───────────────
        //
        // Una plantilla "una vez por ciclo" se anota con su id y se borra al cerrar el ticket;
        // una "una vez por día" se anota con id|fecha y vale solo ese día; "siempre" no se limita.

        public bool TryReservarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor)
        {
            // With no chat or template id there is nothing to limit, so the send is allowed rather
            // than blocked.
            if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(plantillaId)) return true;
            if (string.Equals(unaVezPor, "siempre", StringComparison.OrdinalIgnoreCase)) return true;

            ChatEstado? estado = BuscarPorChat(chatId);
            // An unknown chat is not limited either. The reservation only applies to chats the
            // inbox holds.
            if (estado is null) return true;

            string clave = ClavePlantillaDeCiclo(plantillaId, unaVezPor);
            // The lookup and the add happen under one lock so that two concurrent sends of the
            // same template can't both get the reservation. Only one of them sees true.
            lock (_lockCiclo)
            {
                estado.PlantillasCiclo ??= new List<string>();
                // Purging comes before the lookup so that yesterday's daily key doesn't block
                // today's send.
                PurgarPlantillasDeOtroDia(estado.PlantillasCiclo);
                // false means the template already went out in this cycle (or today for "dia").
                // The caller should not send it.
                if (estado.PlantillasCiclo.Contains(clave, StringComparer.OrdinalIgnoreCase)) return false;
                estado.PlantillasCiclo.Add(clave);
            }

            // The snapshot is written outside the lock. It is reached only when a new reservation
            // was added.
            PersistirSnapshot();
            return true;
        }

        public bool TryReservarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor)
        {
            ChatEstado? estado = BuscarPorCuenta(alias, cuentaNumint);
            if (estado is null) return true;
            return TryReservarPlantillaDeCiclo(alias, estado.Clave, plantillaId, unaVezPor);
        }

        public void LiberarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor)
        {
            if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(plantillaId)) return;
            if (string.Equals(unaVezPor, "siempre", StringComparison.OrdinalIgnoreCase)) return;

            ChatEstado? estado = BuscarPorChat(chatId);
            if (estado?.PlantillasCiclo is null) return;

            string clave = ClavePlantillaDeCiclo(plantillaId, unaVezPor);
            lock (_lockCiclo)
            {
                // Removal uses the same computed key, so releasing a daily reservation only frees
                // today's entry.
                estado.PlantillasCiclo.RemoveAll(x => string.Equals(x, clave, StringComparison.OrdinalIgnoreCase));
            }

            PersistirSnapshot();
        }

        public void LiberarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor)
        {
            ChatEstado? estado = BuscarPorCuenta(alias, cuentaNumint);
            if (estado is null) return;
            LiberarPlantillaDeCiclo(alias, estado.Clave, plantillaId, unaVezPor);
        }

        public bool PlantillaSalioEnElCiclo(string alias, string chatId, string plantillaId)
        {
            if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(plantillaId)) return false;

            ChatEstado? estado = BuscarPorChat(chatId);
            if (estado?.PlantillasCiclo is null) return false;

            lock (_lockCiclo)
            {
                return ContienePlantilla(estado.PlantillasCiclo, plantillaId);
            }
        }

        public bool PlantillaSalioEnElCicloPorCuenta(string alias, int cuentaNumint, string plantillaId)
        {
            ChatEstado? estado = BuscarPorCuenta(alias, cuentaNumint);
            if (estado is null) return false;
            return PlantillaSalioEnElCiclo(alias, estado.Clave, plantillaId);
        }

        public void AnotarPlantillaDeCiclo(string alias, string chatId, string plantillaId, string unaVezPor)
        {
            if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(plantillaId)) return;

            ChatEstado? estado = BuscarPorChat(chatId);
            if (estado is null) return;

            // "siempre" sends are still noted by bare id so that PlantillaSalioEnElCiclo can
            // report them. The reservation path never blocks on them.
            string clave = string.Equals(unaVezPor, "siempre", StringComparison.OrdinalIgnoreCase)
                ? plantillaId
                : ClavePlantillaDeCiclo(plantillaId, unaVezPor);
            lock (_lockCiclo)
            {
                estado.PlantillasCiclo ??= new List<string>();
                // The duplicate check is by template id, not by the computed key. A template keeps
                // at most one entry whatever limit it is noted under, so a second note with
                // another limit is ignored.
                if (!ContienePlantilla(estado.PlantillasCiclo, plantillaId))
                    estado.PlantillasCiclo.Add(clave);
            }

            PersistirSnapshot();
        }

        public void AnotarPlantillaDeCicloPorCuenta(string alias, int cuentaNumint, string plantillaId, string unaVezPor)
        {
            ChatEstado? estado = BuscarPorCuenta(alias, cuentaNumint);
            if (estado is null) return;
            AnotarPlantillaDeCiclo(alias, estado.Clave, plantillaId, unaVezPor);
        }

        private static bool ContienePlantilla(List<string> claves, string plantillaId)
        {
            // Matches both the bare cycle key and any daily key of the same template. Callers
            // asking "did it go out?" don't need to know which limit was used. The "|" in the
            // prefix keeps "p1" from matching "p10|…".
            return claves.Any(x => string.Equals(x, plantillaId, StringComparison.OrdinalIgnoreCase)
                || x.StartsWith(plantillaId + "|", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Borra las plantillas del ciclo; las de un día quedan hasta que pase ese día.</summary>
        private void CerrarCicloPlantillas(ChatEstado estado)
        {
            if (estado.PlantillasCiclo is null || estado.PlantillasCiclo.Count == 0) return;

            lock (_lockCiclo)
            {
                // Only the "once per cycle" keys, which are a bare id, are removed here. Daily
                // keys carry "|" and stay until their day passes. An id noted as "siempre" is also
                // bare, so closing the ticket clears it too.
                estado.PlantillasCiclo.RemoveAll(x => x.IndexOf('|') < 0);
            }
        }

        private static string ClavePlantillaDeCiclo(string plantillaId, string unaVezPor)
        {
            if (string.Equals(unaVezPor, "dia", StringComparison.OrdinalIgnoreCase))
                return plantillaId + "|" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            return plantillaId;
        }

        private static void PurgarPlantillasDeOtroDia(List<string> claves)
        {
            string hoy = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            claves.RemoveAll(x =>
            {
                int separador = x.IndexOf('|');
                // Only keys with a separator are daily keys. Any whose date suffix isn't today's
                // is dropped. For example, "p7" sent daily today is stored as "p7|" plus today's
                // yyyyMMdd, and is purged on the first check of a later day.
                return separador >= 0 && !x.EndsWith(hoy, StringComparison.Ordinal);
            });
        }

        public string? ObtenerConversacionDeCuenta(string alias, int cuentaNumint)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias)) return null;
            return BuscarPorCuenta(alias, cuentaNumint)?.ConversacionId;
        }

        public void InvalidarHidratacion(string alias)
        {
            // MinValue makes the hydration look expired, so the next use reloads it.
            _hidratacionVence = DateTime.MinValue;
        }

        public void AvisarCambioDeTicket(string alias, int ticketNumero)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias) || ticketNumero <= 0) return;

            // Los avisos seguidos del mismo ticket salen como uno solo, tras una breve espera.
            if (!_ticketsPorAvisar.TryAdd(ticketNumero, 0)) return;

            // Fire and forget: the caller doesn't wait for the delay, and the event is published
            // from a pool thread.
            _ = Task.Run(async () =>
            {
                await Task.Delay(EsperaAvisoTicket);
                // Removed before publishing, so a change arriving during publication schedules its
                // own notice instead of being lost.
                _ticketsPorAvisar.TryRemove(ticketNumero, out _);
                Interlocked.Increment(ref _version);
                Publicar(new BandejaEventoDTO
                {
                    Version = Interlocked.Read(ref _version),
                    TicketNumero = ticketNumero
                });
            });
        }

        private CrmTriageDTO? ClasificacionDe(IServiceProvider sp, ChatEstado estado)
        {
            // Triage is looked up under the instance alias, not a caller's alias.
            return sp.GetService<ICrmTriage>()?.Obtener(_alias, estado.Clave);
        }

        /// <summary>
        /// En Instagram/Facebook, si al participante se le contestó por privado un comentario,
        /// el origen del lead es ese comentario.
        /// </summary>
        private string? OrigenPorComentario(string plataforma, string participante, string? nombre)
        {
            // Comment-based origin only applies to Instagram and Facebook. Other platforms get no
            // origin from here.
            if (plataforma is not ("instagram" or "facebook")) return null;

            ComentarioRedDTO? comentario = _comentarios.ContestadoPorPrivadoA(_alias, plataforma, participante, nombre);
            if (comentario is null) return null;
            return CrmOrigenLead.DeComentario(comentario);
        }

        public void AvisarClasificacion(string alias, string chatId, CrmTriageDTO clasificacion)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias)) return;

            Interlocked.Increment(ref _version);
            Publicar(new BandejaEventoDTO
            {
                Version = Interlocked.Read(ref _version),
                ChatId = chatId,
                Clasificacion = clasificacion
            });
        }

        public void AvisarComentario(string alias, ComentarioRedDTO comentario)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias)) return;

            Interlocked.Increment(ref _version);
            Publicar(new BandejaEventoDTO
            {
                Version = Interlocked.Read(ref _version),
                Comentario = comentario
            });
        }

        public void AvisarEstadoMensaje(string alias, IReadOnlyCollection<string> ids, EstadoMensajeCrm estado)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias)) return;

            Interlocked.Increment(ref _version);
            Publicar(new BandejaEventoDTO
            {
                Version = Interlocked.Read(ref _version),
                Mensaje = new EstadoMensajeChatDTO
                {
                    Ids = ids.Where(i => !string.IsNullOrWhiteSpace(i)).ToList(),
                    EstadoEntrega = estado.Estado,
                    ErrorEntrega = estado.Error,
                    Reaccion = estado.Reaccion ?? string.Empty
                }
            });
        }

        public async Task AvisarEdicionMensajeAsync(string alias, string conversacionId, IReadOnlyCollection<string> ids, MensajeEditadoChatDTO edicion, CancellationToken ct = default)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias)) return;

            // Ids are deduplicated because the platform id and the internal id can coincide.
            edicion.Ids = ids.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();

            Interlocked.Increment(ref _version);
            Publicar(new BandejaEventoDTO
            {
                Version = Interlocked.Read(ref _version),
                Edicion = edicion
            });

            // Si lo editado era el último mensaje del chat, la vista previa de la bandeja también cambia.
            ChatEstado? estado = string.IsNullOrWhiteSpace(conversacionId)
                ? null
                : _chats.Values.FirstOrDefault(c => string.Equals(c.ConversacionId, conversacionId, StringComparison.OrdinalIgnoreCase));
            // The preview is updated only when the stored last message is the edited text
            // (compared trimmed). Editing an older message leaves the preview alone.
            if (estado is null
                || string.IsNullOrWhiteSpace(edicion.TextoAnterior)
                || !string.Equals((estado.UltimoMensaje ?? string.Empty).Trim(), edicion.TextoAnterior.Trim(), StringComparison.Ordinal))
                return;

            estado.UltimoMensaje = edicion.Texto;
            PersistirSnapshot();
            await PublicarCambioAsync(alias, estado, ct);
        }

        public void AvisarEstadoDelCanal(string alias)
        {
            Interlocked.Increment(ref _version);
            // An event with only a version tells subscribers to reload the channel state.
            Publicar(new BandejaEventoDTO { Version = Interlocked.Read(ref _version) });
        }

        public string? ObtenerFotoUrl(string alias, string chatId)
        {
            return BuscarPorChat(chatId)?.FotoUrl;
        }

        // ── Ticket arrastrado con el ciclo de la charla ───────────────
        //
        // Cuando se crea el ticket, los mensajes del cliente del ciclo en curso pasan a él
        // en vez de quedar solo en la bandeja.

        /// <summary>
        /// Los mensajes entrantes del cliente desde el inicio del ciclo de la charla (los que no
        /// traen fecha también), acotado a los últimos <see cref="MensajesArrastrados"/>, con sus
        /// adjuntos. Si algo falla se registra y el ticket queda sin ellos.
        /// </summary>
        private async Task ArrastrarMensajesSinResponderAsync(
            string alias,
            ICRMTicketsService crm,
            IZernioApiClient zernio,
            ChatEstado estado,
            int ticketNumero,
            int cuentaId,
            CancellationToken ct)
        {
            // Without a conversation there is nothing to list, so the ticket is created without
            // messages.
            if (string.IsNullOrWhiteSpace(estado.ConversacionId)) return;

            try
            {
                List<ZernioMensajeDTO> mensajes = await zernio.ListarMensajesAsync(estado.ConversacionId, MensajesTimeline, ct);
                DateTime desde = InicioDelCiclo(estado);
                List<ZernioMensajeDTO> ciclo = mensajes
                    .Where(m => !m.IsDeleted && m.EsEntrante && (HoraLocal(m.CreatedAt) is not { } hora || hora > desde))
                    .OrderBy(m => m.CreatedAt)
                    .TakeLast(MensajesArrastrados)
                    .ToList();

                foreach (ZernioMensajeDTO mensaje in ciclo)
                {
                    ContenidoWhatsApp? contenido = ContenidoMensajeWhatsApp.Describir(mensaje);
                    if (contenido is null) continue;

                    // Lo que llegó por webhook queda guardado; si no, se baja por Zernio.
                    MediaPendienteCrm? medio = _media.TomarMediaPendiente(alias, mensaje.Id);
                    medio ??= await WhatsAppMediaDescarga.DescargarAsync(zernio, contenido, ct);

                    await crm.AgregarMensajeClienteAsync(
                        alias, ticketNumero, contenido.Texto, cuentaId,
                        medio?.Data, medio?.Extension, medio?.Tipomedia, mensaje.Id, mensaje.Metadata?.QuotedMessageId,
                        idProveedor: mensaje.Id,
                        fechaHora: HoraLocal(mensaje.CreatedAt),
                        nombreArchivo: contenido.NombreArchivo ?? medio?.NombreArchivo);

                    // Adjuntos extra del mismo mensaje (varias imágenes a la vez): cada uno
                    // va como un mensaje aparte del ticket.
                    List<ContenidoWhatsApp> extras = ContenidoMensajeWhatsApp.AdjuntosExtra(mensaje.Attachments);
                    for (int i = 0; i < extras.Count; i++)
                    {
                        // Extras are numbered from 1; the main attachment is the message itself.
                        // The same derived id is used to find pending media and as the ticket
                        // message id.
                        string idExtra = ContenidoMensajeWhatsApp.IdAdjuntoExtra(mensaje.Id, i + 1);
                        MediaPendienteCrm? medioExtra = _media.TomarMediaPendiente(alias, idExtra)
                            ?? await WhatsAppMediaDescarga.DescargarAsync(zernio, extras[i], ct);

                        await crm.AgregarMensajeClienteAsync(
                            alias, ticketNumero, extras[i].Texto, cuentaId,
                            medioExtra?.Data, medioExtra?.Extension, medioExtra?.Tipomedia,
                            idExtra, null, idProveedor: idExtra,
                            fechaHora: HoraLocal(mensaje.CreatedAt),
                            nombreArchivo: extras[i].NombreArchivo ?? medioExtra?.NombreArchivo);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here doesn't undo the ticket. Messages already added before the error
                // stay on it.
                MyLogger.logger.Error(ex, "[CRM-Bandeja] No se pudieron arrastrar los mensajes al ticket #{Ticket}", ticketNumero);
            }
        }

        /// <summary>Pasa a hora local un momento en UTC; cualquier otro queda como está.</summary>
        private static DateTime? HoraLocal(DateTime? momento)
        {
            // Unspecified and Local values are returned unchanged, not converted.
            return momento?.Kind == DateTimeKind.Utc ? momento.Value.ToLocalTime() : momento;
        }
    }
}
