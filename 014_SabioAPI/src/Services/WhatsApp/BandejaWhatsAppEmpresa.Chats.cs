using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using QuataTia;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using SabioDbContext;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.WhatsApp
{
    internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
    {
        /// <summary>
        /// Unknown platforms are shown as WhatsApp; "facebook" is shown as Messenger.
        /// </summary>
        private static string NombrePlataforma(string plataforma) => (plataforma ?? PlataformaWhatsApp).ToLowerInvariant() switch
        {
            "instagram" => "Instagram",
            "facebook" => "Messenger",
            "telegram" => "Telegram",
            "tiktok" => "TikTok",
            _ => "WhatsApp",
        };

        /// <summary>
        /// A null or blank platform counts as WhatsApp.
        /// </summary>
        private static bool EsWhatsApp(string plataforma) => string.IsNullOrWhiteSpace(plataforma) || string.Equals(plataforma, PlataformaWhatsApp, StringComparison.OrdinalIgnoreCase);

        private ChatEstado ObtenerOCrearEstado(string participante, string telefono, string conversacionId, string plataforma = PlataformaWhatsApp)
        {
            string clave = ClaveDeChat(participante, telefono, plataforma);
            if (_chats.TryGetValue(clave, out ChatEstado existente))
            {
                // An existing phone is never overwritten, but a non-empty conversation id always
                // replaces the stored one.
                existente.Telefono ??= telefono;
                if (!string.IsNullOrWhiteSpace(conversacionId)) existente.ConversacionId = conversacionId;
                return existente;
            }

            if (!string.IsNullOrWhiteSpace(conversacionId))
            {
                // Una conversación solo cabe bajo una clave: si ya existe bajo otra, el mensaje nuevo se une a ella en vez de abrir un chat gemelo.
                ChatEstado mismaConversacion = _chats.Values.FirstOrDefault(c => string.Equals(c.ConversacionId, conversacionId, StringComparison.OrdinalIgnoreCase));
                if (mismaConversacion != null) return ReubicarChat(mismaConversacion, clave, telefono, conversacionId);
            }

            // GetOrAdd keeps a concurrent writer's entry if one was added between the lookup and
            // here; the phone and conversation id are then filled in on whichever entry won.
            ChatEstado estado = _chats.GetOrAdd(clave, _ => new ChatEstado { Clave = clave, Plataforma = plataforma, Telefono = telefono, Nombre = telefono ?? participante, ConversacionId = conversacionId });
            estado.Telefono ??= telefono;
            if (!string.IsNullOrWhiteSpace(conversacionId)) estado.ConversacionId = conversacionId;
            return estado;
        }

        /// <summary>Mueve un chat a su clave canónica y, si ya hay otro bajo ella, lo une a ese: un mismo contacto no puede aparecer dos veces con dos fotos, dos fechas y uno sin leer.</summary>
        private ChatEstado ReubicarChat(ChatEstado origen, string clave, string telefono, string conversacionId)
        {
            if (string.Equals(origen.Clave, clave, StringComparison.OrdinalIgnoreCase))
            {
                origen.Telefono ??= telefono;
                origen.ConversacionId = conversacionId;
                return origen;
            }

            if (_chats.TryGetValue(clave, out ChatEstado destino))
            {
                // Only empty fields of the destination are filled: the chat already under the
                // canonical key wins, and the moved one only supplies what it lacks.
                destino.Telefono ??= telefono ?? origen.Telefono;
                destino.ConversacionId ??= conversacionId ?? origen.ConversacionId;
                destino.Nombre = string.IsNullOrWhiteSpace(destino.Nombre) ? origen.Nombre : destino.Nombre;
                destino.FotoUrl ??= origen.FotoUrl;
                destino.UltimoMensaje ??= origen.UltimoMensaje;
                destino.UltimoMensajeFecha ??= origen.UltimoMensajeFecha;
                // Waiting-for-attention is inherited only when the moved chat's last message is
                // newer, so an old pending flag cannot reopen a chat the destination already
                // answered.
                if (origen.EsperaAtencion && EsFechaMasNueva(origen.UltimoMensajeFecha, destino.UltimoMensajeFecha)) destino.EsperaAtencion = true;
                // Mute and seen marks keep the later of the two times, so merging never unmutes a
                // chat or marks read messages as unread again.
                destino.SilenciadoHasta = MasReciente(destino.SilenciadoHasta, origen.SilenciadoHasta);
                destino.VistoHasta = MasReciente(destino.VistoHasta, origen.VistoHasta);
                destino.Rechazado |= origen.Rechazado;
                // The template list is taken whole only when the destination has none; the two
                // lists are never combined.
                if (destino.PlantillasCiclo.Count == 0 && origen.PlantillasCiclo?.Count > 0) destino.PlantillasCiclo = origen.PlantillasCiclo;
                _chats.TryRemove(origen.Clave, out _);
                return destino;
            }

            ChatEstado canonico = new ChatEstado
            {
                Clave = clave, ConversacionId = conversacionId ?? origen.ConversacionId, Telefono = telefono ?? origen.Telefono,
                Plataforma = origen.Plataforma, Origen = origen.Origen,
                Nombre = !string.IsNullOrWhiteSpace(origen.Nombre) ? origen.Nombre : telefono ?? clave, FotoUrl = origen.FotoUrl,
                UltimoMensaje = origen.UltimoMensaje, UltimoMensajeFecha = origen.UltimoMensajeFecha, UltimoMensajeMio = origen.UltimoMensajeMio,
                UltimoMensajeId = origen.UltimoMensajeId, SinLeer = origen.SinLeer, EsperaAtencion = origen.EsperaAtencion, Rechazado = origen.Rechazado,
                PlantillasCiclo = origen.PlantillasCiclo ?? new List<string>(), SilenciadoHasta = origen.SilenciadoHasta, VistoHasta = origen.VistoHasta,
            };
            // The old key is removed before the new one is written; if both keys were equal this
            // would lose the chat, which is why that case returns early above.
            _chats.TryRemove(origen.Clave, out _);
            _chats[clave] = canonico;
            return canonico;
        }

        /// <summary>Une en un solo chat los que son la misma conversación (misma ConversacionId).</summary>
        private static void FusionarChatsDeLaMismaConversacion(Dictionary<string, ChatEstado> chats)
        {
            // Chats without a conversation id are never merged here, even if they share a phone.
            List<IGrouping<string, ChatEstado>> grupos = chats.Values
                .Where(c => !string.IsNullOrWhiteSpace(c.ConversacionId))
                .GroupBy(c => c.ConversacionId, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).ToList();

            foreach (IGrouping<string, ChatEstado> grupo in grupos)
            {
                // The chat with a real phone key is preferred over one under the no-phone prefix;
                // among equals the one with the latest message wins, and a missing date counts as
                // oldest.
                ChatEstado principal = grupo.OrderByDescending(c => !c.Clave.StartsWith(PrefijoSinTelefono, StringComparison.OrdinalIgnoreCase)).ThenByDescending(c => c.UltimoMensajeFecha ?? DateTime.MinValue).First();
                foreach (ChatEstado sobra in grupo)
                {
                    if (ReferenceEquals(sobra, principal)) continue;
                    principal.Telefono ??= sobra.Telefono;
                    principal.FotoUrl ??= sobra.FotoUrl;
                    if (string.IsNullOrWhiteSpace(principal.Nombre)) principal.Nombre = sobra.Nombre;
                    // The last message, its date and its direction are copied together so the
                    // preview never shows one chat's text with another chat's date.
                    if (string.IsNullOrWhiteSpace(principal.UltimoMensaje))
                    {
                        principal.UltimoMensaje = sobra.UltimoMensaje;
                        principal.UltimoMensajeFecha = sobra.UltimoMensajeFecha;
                        principal.UltimoMensajeMio = sobra.UltimoMensajeMio;
                    }
                    if (sobra.EsperaAtencion && EsFechaMasNueva(sobra.UltimoMensajeFecha, principal.UltimoMensajeFecha)) principal.EsperaAtencion = true;
                    principal.SilenciadoHasta = MasReciente(principal.SilenciadoHasta, sobra.SilenciadoHasta);
                    principal.VistoHasta = MasReciente(principal.VistoHasta, sobra.VistoHasta);
                    principal.Rechazado |= sobra.Rechazado;
                    if (principal.PlantillasCiclo.Count == 0 && sobra.PlantillasCiclo?.Count > 0) principal.PlantillasCiclo = sobra.PlantillasCiclo;
                    // Removing while iterating is fine here because the groups were materialised
                    // with ToList before the loop.
                    chats.Remove(sobra.Clave);
                }
            }
        }

        private static DateTime? MasReciente(DateTime? a, DateTime? b) => !a.HasValue ? b : !b.HasValue ? a : a > b ? a : b;

        private string BuscarConversacionHermana(ChatEstado estado)
        {
            // Only chats with a phone can borrow a conversation id from another chat with the same
            // exact phone; the first match found is used.
            if (string.IsNullOrWhiteSpace(estado.Telefono)) return null;
            ChatEstado hermano = _chats.Values.FirstOrDefault(c => !ReferenceEquals(c, estado) && !string.IsNullOrWhiteSpace(c.ConversacionId) && string.Equals(c.Telefono, estado.Telefono, StringComparison.Ordinal));
            if (hermano == null) return null;
            estado.ConversacionId = hermano.ConversacionId;
            return hermano.ConversacionId;
        }

        private ChatEstado BuscarPorChat(string chatId)
        {
            if (string.IsNullOrWhiteSpace(chatId)) return null;
            if (_chats.TryGetValue(chatId, out ChatEstado porClave)) return porClave;

            // El número puede llegar en otra forma: se busca también bajo su forma canónica y, si no, por la conversación.
            string telefono = TelefonoWhatsApp.Normalizar(chatId);
            if (telefono != null && _chats.TryGetValue(TelefonoWhatsApp.Canonizar(telefono), out ChatEstado porTelefonoCanonico)) return porTelefonoCanonico;

            return _chats.Values.FirstOrDefault(c => string.Equals(c.ConversacionId, chatId, StringComparison.OrdinalIgnoreCase));
        }

        private ChatEstado BuscarPorCuenta(string alias, int cuentaNumint)
        {
            string chatId = _vinculos.ObtenerChatId(alias, cuentaNumint);
            if (chatId != null)
            {
                ChatEstado vinculado = BuscarPorChat(chatId);
                if (vinculado != null) return vinculado;
            }

            // Respaldo: el chat vive bajo su teléfono y el índice lo asocia a la cuenta.
            if (_indices.TryGetValue(alias, out IndiceCrm indice))
            {
                // A linear scan of the phone index; the first phone mapped to the account whose
                // chat exists is returned.
                foreach ((string telefonoCanonico, (int numint, string _)) in indice.CuentasPorTelefono)
                {
                    if (numint == cuentaNumint && _chats.TryGetValue(telefonoCanonico, out ChatEstado estado)) return estado;
                }
            }

            return null;
        }

        private List<ChatEstado> ChatsDeLaCuenta(string alias, int cuentaNumint, IndiceCrm indice) => _chats.Values.Where(estado => CuentaDelChat(alias, estado, indice) == cuentaNumint).ToList();

        private int? CuentaDelChat(string alias, ChatEstado estado, IndiceCrm indice)
        {
            int? cuentaId = _vinculos.ObtenerCuenta(alias, estado.Clave);
            // Same lookup order as in the projection: explicit link first, then the account of the
            // canonical phone.
            if (cuentaId == null && estado.Telefono != null && indice.CuentasPorTelefono.TryGetValue(TelefonoWhatsApp.CanonizarDelCanal(estado.Telefono), out (int Numint, string Nombre) porTelefono)) cuentaId = porTelefono.Numint;
            return cuentaId;
        }

        private static bool EstaAgendadoEnIndice(IndiceCrm indice, ChatEstado estado, int? cuentaId)
        {
            if (cuentaId is int id && id > 0 && indice.ContactosAgendados.Contains(id)) return true;
            if (string.IsNullOrWhiteSpace(estado.Telefono)) return false;

            string telefono = TelefonoWhatsApp.CanonizarDelCanal(estado.Telefono);
            // Phones shorter than 8 characters after canonicalisation are never matched against
            // the saved-contacts list.
            return telefono.Length >= 8 && indice.TelefonosAgendados.Contains(telefono);
        }

        /// <summary>
        /// Only the business's own last message has a delivery status; when none has been recorded
        /// it reads as "enviado".
        /// </summary>
        private string EstadoDelUltimo(string alias, ChatEstado estado) => estado.UltimoMensajeMio && !string.IsNullOrWhiteSpace(estado.UltimoMensajeId)
            ? _media.LeerEstadosMensajes(alias, [estado.UltimoMensajeId]).GetValueOrDefault(estado.UltimoMensajeId)?.Estado ?? "enviado"
            : null;

        private ChatBandejaDTO Proyectar(string alias, ChatEstado estado, IndiceCrm indice)
        {
            // A chat needs a conversation id to count as waiting, and a rejected chat never waits.
            bool esperaAtencion = estado.EsperaAtencion && !estado.Rechazado && !string.IsNullOrWhiteSpace(estado.ConversacionId);
            // A pending chat whose last message is more than 14 days old is shown as archived
            // instead of waiting; with a null date the comparison is false, so it is never
            // archived.
            bool archivado = esperaAtencion && estado.UltimoMensajeFecha < DateTime.Now.AddDays(-14);

            ChatBandejaDTO dto = new ChatBandejaDTO
            {
                ChatId = estado.Clave,
                ConversacionId = estado.ConversacionId,
                Plataforma = estado.Plataforma,
                Telefono = estado.Telefono,
                Nombre = estado.Nombre,
                Origen = estado.Origen,
                FotoUrl = string.IsNullOrWhiteSpace(estado.FotoUrl) ? null : _mediaUrlSigner.Firmar("/crm/bandeja/foto?chat=" + Uri.EscapeDataString(estado.Clave), alias),
                UltimoMensaje = estado.UltimoMensaje,
                UltimoMensajeFecha = estado.UltimoMensajeFecha,
                UltimoMensajeMio = estado.UltimoMensajeMio,
                UltimoMensajeEstado = EstadoDelUltimo(alias, estado),
                EsperaAtencion = esperaAtencion && !archivado,
                Rechazado = estado.Rechazado,
                Archivado = archivado,
                Visto = EstaVisto(estado)
            };

            int? cuentaId = _vinculos.ObtenerCuenta(alias, estado.Clave);
            // An explicit link from the chat to an account takes precedence; the phone index is
            // used only when there is no link, and then it also supplies the account name.
            if (cuentaId == null && estado.Telefono != null && indice.CuentasPorTelefono.TryGetValue(TelefonoWhatsApp.CanonizarDelCanal(estado.Telefono), out (int NumintPorTelefono, string NombrePorTelefono) porTelefono))
            {
                cuentaId = porTelefono.NumintPorTelefono;
                dto.CuentaNombre = porTelefono.NombrePorTelefono;
            }
            else if (cuentaId != null && indice.NombresPorCuenta.TryGetValue(cuentaId.Value, out string nombreCuenta))
            {
                dto.CuentaNombre = nombreCuenta;
            }

            dto.CuentaNumint = cuentaId ?? 0;
            // An account number of 0 means no account was found, which marks the contact as new.
            dto.EsContactoNuevo = dto.CuentaNumint == 0;
            dto.ContactoAgendado = EstaAgendadoEnIndice(indice, estado, dto.CuentaNumint == 0 ? null : dto.CuentaNumint);

            if (dto.CuentaNumint != 0 && indice.TicketsAbiertos.TryGetValue(dto.CuentaNumint, out (int Numero, string Estado, int AgenteNumint) ticket))
            {
                dto.TicketNumero = ticket.Numero;
                dto.TicketEstado = ticket.Estado;
                // A ticket held by the channel's own agent id, or by no agent, shows no assigned
                // agent.
                if (ticket.AgenteNumint > 0 && ticket.AgenteNumint != indice.AgenteCanalId)
                {
                    dto.AgenteNumero = ticket.AgenteNumint;
                    dto.AgenteNombre = indice.NombresAgentes.GetValueOrDefault(ticket.AgenteNumint);
                }
            }

            // An expired presence is dropped from the map the first time the chat is projected
            // after it expires.
            if (_presencias.TryGetValue(estado.Clave, out PresenciaChat presencia) && presencia.Vence > DateTime.UtcNow)
                dto.ViendoAgenteNombre = presencia.AgenteNombre;
            else if (_presencias.TryRemove(estado.Clave, out presencia)) { /* caducó */ }

            return dto;
        }

        private async Task ReconocerFirmasSinNegritaAsync(string alias, string plataforma, List<MensajeChatDTO> mensajes, CancellationToken ct)
        {
            if (!CrmCanalClave.SinNegrita(plataforma)) return;

            // Candidates are picked before opening the database so channels with no signature-like
            // messages make no query.
            List<MensajeChatDTO> candidatos = mensajes.Where(m => m.OrigenTipo == "agente" && NombreDeFirma(m.Texto) != null).ToList();
            if (candidatos.Count == 0) return;

            try
            {
                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);
                List<string> firmantes = await db.Crm_Agentes.AsNoTracking().Where(agente => agente.Nombre != null).Select(agente => agente.Nombre).ToListAsync(ct);
                HashSet<string> conocidos = firmantes.Select(firmante => firmante.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (MensajeChatDTO mensaje in candidatos)
                {
                    string firma = NombreDeFirma(mensaje.Texto);
                    if (firma == null || !conocidos.Contains(firma)) continue;

                    // Only the name before the colon is wrapped in asterisks; the colon and the
                    // rest of the text stay unchanged.
                    mensaje.Texto = "*" + firma + "*" + mensaje.Texto.Substring(firma.Length);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                MyLogger.logger.Warning(ex, "[CRM-Bandeja] No se pudieron reconocer las firmas de {Alias}", alias);
            }
        }

        /// <summary>Identifica mensajes de texto del negocio que parecen una firma de agente y devuelve el nombre de esa potencial firma</summary>
        private static string NombreDeFirma(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return null;

            int indicePuntos = texto.IndexOf(':');
            // The colon must come after at least one character, within the inspection limit, with
            // no leading whitespace and no line break before it.
            if (indicePuntos <= 0
                || indicePuntos > TopeInspeccionUltimoMensaje
                || char.IsWhiteSpace(texto[0])
                || texto[..indicePuntos].Contains('\n')) return null;

            // The colon must end the text or be followed directly by a line break, so "Ana:\nHola"
            // yields "Ana" while "Ana: hola" yields null.
            if (indicePuntos + 1 != texto.Length
                && texto[indicePuntos + 1] != '\n') return null;

            return texto[..indicePuntos];
        }

        private MensajeChatDTO MapearMensaje(string alias, ZernioMensajeDTO mensaje, int indice, string nombreContacto)
        {
            ContenidoWhatsApp contenido = ContenidoMensajeWhatsApp.Describir(mensaje);
            // Messages whose content cannot be described are skipped by returning null, so callers
            // must filter nulls.
            if (contenido == null) return null;

            bool esDeLaTienda = !mensaje.EsEntrante;
            return new MensajeChatDTO
            {
                Numero = indice,
                Texto = contenido.Texto,
                TipomediaNombre = contenido.Tipomedia,
                NombreArchivo = contenido.NombreArchivo,
                FechaHora = mensaje.CreatedAt?.ToLocalTime(),
                OrigenTipo = esDeLaTienda ? "agente" : "cliente",
                AgenteNombre = esDeLaTienda ? (mensaje.SenderName ?? "Enviado") : string.Empty,
                ClienteNombre = nombreContacto,
                PlatformMessageId = mensaje.Id,
                ReplyToPlatformMessageId = mensaje.Metadata?.QuotedMessageId,
                EditadoEn = mensaje.IsEdited || mensaje.EditHistory?.Count > 0 ? (mensaje.EditedAt ?? mensaje.CreatedAt)?.ToLocalTime() : null,
                TextoAnterior = mensaje.EditHistory?.LastOrDefault(h => !string.IsNullOrWhiteSpace(h.Text))?.Text?.Trim(),
                MediaUrl = contenido.TieneAdjunto && !string.IsNullOrWhiteSpace(mensaje.ConversationId) && !string.IsNullOrWhiteSpace(mensaje.Id)
                    ? _mediaUrlSigner.Firmar("/crm/bandeja/media?conversacion=" + Uri.EscapeDataString(mensaje.ConversationId) + "&mensaje=" + Uri.EscapeDataString(mensaje.Id), alias)
                    : null
            };
        }
    }
}
