using Comunes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.CRM;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Services;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.WhatsApp;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SabioAPI.Services.WhatsApp
{
    /// <summary>
    /// Conversaciones de WhatsApp del CRM de una empresa, leídas por Zernio.
    /// No hereda del WhatsApp de SabioIA: son otras cuentas de WhatsApp.
    /// Corre en memoria y en paralelo al CRM de tickets.
    /// </summary>
    internal sealed partial class BandejaWhatsAppEmpresa : IBandejaWhatsAppService
    {
        private const int MensajesTimeline = 100;
        private const int MensajesArrastrados = 20;
        private const string PrefijoSinTelefono = "wa:";
        private const string PlataformaWhatsApp = "whatsapp";
        private const int EmpresaIndefinidaId = 9999;
        private const int DiasParaArchivar = 14;
        private const int TopeProyeccion = 400;
        private const int TopeInspeccionUltimoMensaje = 80;
        private const string NombreArchivoSnapshot = "crm-whatsapp-bandeja.json";

        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IVinculoChatCuentaStore _vinculos;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IConfiguration _configuration;
        private readonly ICrmMediaUrlSigner _mediaUrlSigner;
        private readonly SabioAPI.Interfaces.CRM.ICrmMediaStorageService _media;
        private readonly IZernioHealthState _salud;
        private readonly ICrmComentariosStore _comentarios;

        /// <summary>Alias del canal del CRM.</summary>
        private readonly string _alias;

        /// <summary>Una instancia por empresa: cada una guarda su propia bandeja.</summary>
        private readonly string _archivoSnapshot;

        /// <summary>Identidad de la bandeja para el frontend (cambia en cada refresco real).</summary>
        private long _version;

        /// <summary>Chats de la bandeja, por ChatId (clave del chat en Zernio).</summary>
        private readonly ConcurrentDictionary<string, ChatEstado> _chats =
            new ConcurrentDictionary<string, ChatEstado>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Índice maestro: teléfono a contactos ya existentes en el CRM. Reemplazo en
        /// bloque cuando se recarga, nunca se modifica campo a campo, así que los chats
        /// se anotan con el diccionario entero y no ven uno a medias.
        /// </summary>
        private readonly ConcurrentDictionary<string, IndiceCrm> _indices =
            new ConcurrentDictionary<string, IndiceCrm>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Suscriptores a los eventos de la bandeja.</summary>
        private readonly ConcurrentDictionary<Guid, Channel<BandejaEventoDTO>> _suscriptores =
            new ConcurrentDictionary<Guid, Channel<BandejaEventoDTO>>();

        /// <summary>Vinculaciones Selrovik por tenant.</summary>
        private SelrovikWhatsAppVinculos _vinculosSelrovik;

        /// <summary>Un candado por chat.</summary>
        private readonly CandadoPorClave _candadosChat = new CandadoPorClave(StringComparer.OrdinalIgnoreCase);

        /// <summary>Quién tiene abierto cada chat, por ChatId.</summary>
        private readonly ConcurrentDictionary<string, PresenciaChat> _presencias =
            new ConcurrentDictionary<string, PresenciaChat>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Una hidratación a la vez.</summary>
        private readonly SemaphoreSlim _candadoHidratacion = new SemaphoreSlim(1, 1);
        private readonly object _lockSnapshot = new object();
        private readonly object _lockCiclo = new object();
        /// <summary>Hasta cuándo vale la última hidratación completa.</summary>
        private DateTime _hidratacionVence = DateTime.MinValue;
        private readonly ConcurrentDictionary<int, byte> _ticketsPorAvisar = new ConcurrentDictionary<int, byte>();

        public BandejaWhatsAppEmpresa(
            string alias,
            ISabioDbContextFactory dbContextFactory,
            IVinculoChatCuentaStore vinculos,
            IServiceScopeFactory scopeFactory,
            IConfiguration configuration,
            ICrmMediaUrlSigner mediaUrlSigner,
            SabioAPI.Interfaces.CRM.ICrmMediaStorageService media, IZernioHealthState salud,
            ICrmComentariosStore comentarios)
        {
            _alias = alias;
            _media = media;
            _salud = salud;
            _comentarios = comentarios;
            _dbContextFactory = dbContextFactory;
            _vinculos = vinculos;
            _scopeFactory = scopeFactory;
            _configuration = configuration;
            _mediaUrlSigner = mediaUrlSigner;

            // El WhatsApp corporativo de Sabio conserva el snapshot de siempre; las
            // demás empresas cargan el suyo.
            var aliasDefault = configuration["Settings:SabioIA:WhatsApp:DefaultAlias"]?.Trim();
            var esSabio = string.Equals(aliasDefault, alias, StringComparison.OrdinalIgnoreCase);
            _archivoSnapshot = System.IO.Path.Combine(FuncionesComunes.PUBLIC_PATH,
                esSabio ? NombreArchivoSnapshot : "crm-whatsapp-bandeja-" + alias + ".json");

            CargarSnapshot();
        }

        private IZernioApiClient Zernio(IServiceProvider servicios)
        {
            return servicios.GetRequiredService<IZernioApiClient>().ParaAlias(_alias);
        }

        // ==================== BANDEJA ====================

        /// <summary>Historial de una conversación de Zernio.</summary>
        public async Task<List<MensajeChatDTO>> ObtenerMensajesAsync(string alias, string chatId,
            bool marcarLeido = true, CancellationToken ct = default)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias))
                return new List<MensajeChatDTO>();

            using var scope = _scopeFactory.CreateScope();
            var zernio = Zernio(scope.ServiceProvider);
            await AsegurarHidratadoAsync(zernio, false, ct);

            var estado = BuscarPorChat(chatId);
            var conversacion = estado?.ConversacionId;
            if (string.IsNullOrWhiteSpace(conversacion) && estado != null)
                conversacion = BuscarConversacionHermana(estado); // registro hermano vivo
            if (string.IsNullOrWhiteSpace(conversacion))
                return new List<MensajeChatDTO>();
            var nombreContacto = estado?.Nombre ?? estado?.Telefono ?? chatId;

            var mensajes = await zernio.ListarMensajesAsync(conversacion, MensajesTimeline, ct);

            // Marcar leído es un envío por chat: va en paralelo y se espera al final.
            var marcar = Task.CompletedTask;
            // The read cursor is the newest incoming, non-deleted message with an id; outgoing
            // messages never move it, so replying alone does not mark the chat read.
            var tope = mensajes.Where(m => m.EsEntrante && !m.IsDeleted && !string.IsNullOrEmpty(m.Id))
                .OrderBy(m => m.CreatedAt).LastOrDefault()?.Id;
            if (marcarLeido && tope != null
                && (!LeidoHasta.TryGetValue(conversacion, out var hasta) || hasta != tope))
            {
                // The cursor is stored before the send so a second open while the first request is
                // still running finds the same id and skips a repeat send; if the send fails the
                // cursor stays anyway.
                LeidoHasta[conversacion] = tope; // antes del envío: un click mientras marca no repite
                // Started without awaiting so the read receipt overlaps the mapping and lookups
                // below; it is awaited just before returning, so a failure still surfaces to the
                // caller.
                marcar = zernio.MarcarLeidaAsync(conversacion, ct);
            }

            // The index passed to MapearMensaje counts only non-deleted messages, and mapped
            // results that come back null are dropped.
            var mapeados = mensajes.Where(m => !m.IsDeleted)
                .Select((mensaje, indice) => MapearMensaje(alias, mensaje, indice, nombreContacto))
                .Where(m => m != null)
                .Select(m => m!)
                .ToList();

            await ReconocerFirmasSinNegritaAsync(alias, estado?.Plataforma, mapeados, ct);

            MensajeChatCita.HidratarDesdeReplyTo(mapeados);

            await CompletarNombresDeArchivoAsync(alias, mapeados, ct);

            // Documents whose name was not filled in above fall back to the name found in the raw
            // Zernio history for that same message id.
            foreach (var item in mapeados.Where(m => m.TipomediaNombre == "documento"
                && string.IsNullOrWhiteSpace(m.NombreArchivo)))
            {
                item.NombreArchivo = ContenidoMensajeWhatsApp.NombreEnHistorial(mensajes, new[] { item.PlatformMessageId });
            }

            // Delivery state, delivery error and reaction come from local media storage, not from
            // Zernio, so reactions sent through ReaccionarAsync show up here.
            var estados = _media.LeerEstadosMensajes(alias, mapeados.Select(m => m.PlatformMessageId));
            foreach (var mensaje in mapeados)
            {
                if (mensaje.PlatformMessageId != null && estados.TryGetValue(mensaje.PlatformMessageId, out var estadoMensaje))
                {
                    mensaje.EstadoEntrega = estadoMensaje.Estado;
                    mensaje.ErrorEntrega = estadoMensaje.Error;
                    mensaje.Reaccion = estadoMensaje.Reaccion;
                }
            }

            if (estado != null)
                await SincronizarProyeccionDesdeHistorialAsync(alias, estado, mapeados, ct);

            // Only an explicit read marks the chat as seen; ObtenerMensajesDelCicloAsync passes
            // false so pulling the cycle for a ticket never changes seen state.
            if (marcarLeido && estado != null)
                await MarcarVistoAsync(alias, estado, mapeados, ct);

            // Awaited last so the history is still returned only after the read receipt finished
            // or threw.
            await marcar;
            return mapeados;
        }

        /// <summary>Mensajes del ciclo abierto de una cuenta: los posteriores al último cierre, o de los últimos días si no lo hay. Null si la cuenta no tiene chat en la bandeja.</summary>
        public async Task<List<MensajeChatDTO>> ObtenerMensajesDelCicloAsync(string alias, int cuentaNumint,
            CancellationToken ct = default)
        {
            // Null, not an empty list, tells the caller the account has no chat here, as opposed
            // to a chat with no messages in the cycle.
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias) || cuentaNumint <= 0)
                return null;

            await ObtenerIndiceAsync(alias, false, ct);
            var estado = BuscarPorCuenta(alias, cuentaNumint);
            if (estado == null)
                return null;

            var desde = InicioDelCiclo(estado);
            var mensajes = await ObtenerMensajesAsync(alias, estado.Clave, false, ct);
            // Messages without a timestamp are kept rather than dropped, since their place in the
            // cycle cannot be judged.
            return mensajes.Where(m => !m.FechaHora.HasValue || m.FechaHora.Value > desde).ToList();
        }

        private static DateTime InicioDelCiclo(ChatEstado estado)
        {
            // SilenciadoHasta marks the last close; without one the cycle is the CicloSinCierre
            // window counted back from local now.
            return estado.SilenciadoHasta ?? DateTime.Now - CicloSinCierre;
        }

        /// <summary>Anota hasta dónde se vio el chat y avisa si con eso quedó visto.</summary>
        private async Task MarcarVistoAsync(string alias, ChatEstado estado, List<MensajeChatDTO> mostrados,
            CancellationToken ct)
        {
            // Max over nullable dates skips nulls; with an empty list this yields null and the
            // newer-date check below returns early.
            var hasta = mostrados.Max(m => m.FechaHora);
            // Si el último mostrado es el del resumen de la bandeja, su hora también cuenta.
            if (string.Equals((mostrados.LastOrDefault()?.Texto ?? string.Empty).Trim(),
                    (estado.UltimoMensaje ?? string.Empty).Trim(), StringComparison.Ordinal))
                hasta = MasReciente(hasta, estado.UltimoMensajeFecha);

            if (!EsFechaMasNueva(hasta, estado.VistoHasta))
                return;

            // Seen state is read before updating so the change is published only on the transition
            // from unseen to seen, not on every open.
            var yaVisto = EstaVisto(estado);
            estado.VistoHasta = hasta;
            PersistirSnapshot();
            if (!yaVisto && EstaVisto(estado))
                await PublicarCambioAsync(alias, estado, ct);
        }

        private static bool EstaVisto(ChatEstado estado)
        {
            // The two-second slack absorbs small clock differences between the timeline and the
            // summary, so a fully read chat is not left flagged as unseen.
            return estado.VistoHasta.HasValue && estado.UltimoMensajeFecha.HasValue
                && estado.VistoHasta.Value.AddSeconds(2) >= estado.UltimoMensajeFecha.Value;
        }

        // ==================== ESCRITURA: REACTIVO ====================

        public async Task<string> ReaccionarAsync(string alias, string chatId, string mensajeId, string emoji,
            CancellationToken ct = default)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias))
                return "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales.";
            using var scope = _scopeFactory.CreateScope();
            var zernio = Zernio(scope.ServiceProvider);
            await AsegurarHidratadoAsync(zernio, false, ct);

            var estado = BuscarPorChat(chatId);
            var conversacion = estado?.ConversacionId;
            if (string.IsNullOrWhiteSpace(conversacion) && estado != null)
                conversacion = BuscarConversacionHermana(estado); // registro hermano vivo
            if (string.IsNullOrWhiteSpace(conversacion))
                return "El chat no tiene una conversación abierta en WhatsApp.";

            // The reaction is sent to Zernio first; local state is written only after it succeeds,
            // so a failed send leaves the stored reaction as it was.
            var envio = await zernio.ReaccionarAsync(conversacion, mensajeId, emoji, ct);
            if (!envio.Ok)
                return envio.Error ?? "No se pudo reralsarenr.";

            var clave = new[] { mensajeId };
            // A null emoji is stored as empty text, which clears the stored reaction instead of
            // leaving the old one.
            var estadoReaccion = _media.GuardarEstadoMensaje(alias, clave, null, null, emoji ?? string.Empty);
            AvisarEstadoMensaje(alias, clave, estadoReaccion);
            // Null means success; any string is an error text shown to the user.
            return null;
        }

        // ==================== ESCRITURA: RESPONDER Y TRANSFERIR ====================

        public async Task<ResponderChatResultDTO> AtenderConAgenteIAAsync(
            string alias,
            string chatId,
            int agenteCrm,
            bool esVenta,
            int? ticketPasado,
            CancellationToken ct = default)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias))
                return new ResponderChatResultDTO { Error = "Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales." };

            using var scope = _scopeFactory.CreateScope();
            var zernio = Zernio(scope.ServiceProvider);
            var crm = scope.ServiceProvider.GetRequiredService<SabioAPI.Interfaces.CRM.ICRMTicketsService>();

            await AsegurarHidratadoAsync(zernio, false, ct);
            var estado = BuscarPorChat(chatId);
            if (estado == null)
                return new ResponderChatResultDTO { Error = "El chat no está en la bandeja." };

            var indice = await ObtenerIndiceAsync(alias, true, ct);
            // An explicit chat-to-account link wins; the phone index is only a fallback for chats
            // that were never linked.
            int? cuentaId = _vinculos.ObtenerCuenta(alias, estado.Clave);
            if (cuentaId == null
                && estado.Telefono != null
                && indice.CuentasPorTelefono.TryGetValue(TelefonoWhatsApp.CanonizarDelCanal(estado.Telefono), out var cuentaIndice))
            {
                cuentaId = cuentaIndice.Item1;
            }

            // The per-chat lock covers account creation, linking and ticket creation, so two
            // agents taking the same chat at once cannot create two accounts or two tickets; the
            // link is read again under it, as the other one may have linked the chat meanwhile.
            using var candado = await _candadosChat.TomarAsync(estado.Clave, ct);
            cuentaId ??= _vinculos.ObtenerCuenta(alias, estado.Clave);
            var cuenta = cuentaId ?? await crm.BuscarOCrearCuentaContactoAsync(
                alias, TelefonoWhatsApp.DelCanal(estado.Telefono), estado.Nombre);
            // Linked every time, so later calls find the account without the phone index.
            _vinculos.Vincular(alias, estado.Clave, cuenta);

            var (ticketNumero, creado) = await crm.ObtenerOCrearTicketDeChatAsync(
                alias, cuenta, agenteCrm, estado.Nombre, NombrePlataforma(estado.Plataforma), estado.Origen,
                ClasificacionDe(scope.ServiceProvider, estado) ?? new CrmTriageDTO { EsVenta = esVenta }, estado.ConversacionId,
                IdEnLaRed(estado));
            // If the only open ticket is the one just passed to a person, the AI must not take it
            // back.
            if (ticketNumero == ticketPasado)
                return new ResponderChatResultDTO { Error = "El ticket ya se le pasó a una persona." };

            // A reused ticket may be a support one; a sale request is refused rather than turning
            // it into a sale.
            if (esVenta && !creado)
            {
                var venta = await scope.ServiceProvider.GetRequiredService<SabioAPI.Services.CRM.ICrmEmbudoService>()
                    .VentaAsync(alias, ticketNumero, ct);
                if (!venta.EsVenta)
                    return new ResponderChatResultDTO { Error = "El ticket abierto del chat no es de venta." };
            }

            // Taking the ticket can fail when a person already holds it; in that case the chat
            // flags below stay untouched.
            var tomado = await crm.TomarComoAgenteIAAsync(alias, ticketNumero, agenteCrm);
            if (!tomado)
                return new ResponderChatResultDTO { Error = "El ticket lo atiende una persona." };
            // The waiting and rejected flags are cleared only after the AI holds the ticket, and
            // saved before publishing so subscribers and the snapshot agree.
            estado.EsperaAtencion = false;
            estado.Rechazado = false;
            PersistirSnapshot();

            // Solo en el ticket nuevo: si ya existía, su propio bot ya contestó.
            if (creado)
                await ArrastrarMensajesSinResponderAsync(alias, crm, zernio, estado, ticketNumero, cuenta, ct);

            await PublicarCambioAsync(alias, estado, ct);
            return new ResponderChatResultDTO { TicketNumero = ticketNumero, CuentaNumint = cuenta, TicketCreado = creado };
        }

        /// <summary>Anota qué agente tiene abierto un chat (vence a los 45 segundos) y avisa del cambio en los chats afectados.</summary>
        public void RegistrarPresencia(string alias, string chatId, int agenteNumero, string agenteNombre)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias) || agenteNumero <= 0)
                return;

            var cambiados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An agent has at most one presence: the old entry is removed before the new one is
            // added, and expired entries of any agent are swept in the same pass.
            foreach (var presencia in _presencias)
                if (presencia.Value.AgenteNumero == agenteNumero || presencia.Value.Vence < DateTime.UtcNow)
                {
                    // Only chats whose entry was actually removed are reported, so a concurrent
                    // removal is not announced twice.
                    if (_presencias.TryRemove(presencia.Key, out _))
                        cambiados.Add(presencia.Key);
                }

            // Chat vacío ("me salí"): quita la suya y se acabó, lo demás avisa.
            if (!string.IsNullOrWhiteSpace(chatId))
            {
                // One entry per chat: a second agent opening the same chat replaces the first
                // one's presence.
                _presencias[chatId] = new PresenciaChat
                {
                    AgenteNumero = agenteNumero,
                    AgenteNombre = agenteNombre,
                    Vence = DateTime.UtcNow.AddSeconds(45)
                };
                cambiados.Add(chatId);
            }

            foreach (var clave in cambiados)
            {
                var estado = BuscarPorChat(clave);
                if (estado != null)
                    _ = PublicarCambioAsync(alias, estado, CancellationToken.None);
            }
        }

        /// <summary>Un chat cambió de cuenta: se suelta el índice para que la siguiente lectura lo recargue.</summary>
        public void AvisarCambioDeCuenta(string alias, int cuentaId)
        {
            if (!CrmWhatsAppCanal.EsAliasDelCanal(_configuration, alias) || cuentaId <= 0)
                return;

            // The whole alias index is dropped rather than patched, keeping the rule that an index
            // is only ever replaced as a block; the next read rebuilds it.
            _indices.TryRemove(alias, out _);
            var chat = BuscarPorCuenta(alias, cuentaId);
            if (chat != null)
                _ = PublicarCambioAsync(alias, chat, CancellationToken.None);
        }
    }
}
