using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Agenda.Automatizaciones;
using SabioAPI.Services.Agenda.Mail;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// El puente entre la casilla del CRM y los tickets: entra lo que llega y responder un ticket
    /// es mandar un mail.
    /// </summary>
    public sealed class CrmMailCanal : ICrmMailCanal
    {
        private readonly IServiceScopeFactory scopes;
        private readonly ICrmServicioConfig servicio;
        /// <summary>
        /// Cada cuánto se le pregunta al buzón por lo que llegó.
        /// </summary>
        private static readonly TimeSpan IntervaloRevision = TimeSpan.FromMinutes(15);

        private const int TopeTexto = 4000;
        private const int TopeHilos = 3000;

        private readonly ConcurrentDictionary<string, Dictionary<int, HiloMail>> _hilos =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> _ultimaRevision =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Los ids de los buzones que son la casilla del CRM, por alias. La caché vive diez minutos.
        /// </summary>
        private readonly ConcurrentDictionary<string, (HashSet<string> Ids, DateTime Hasta)> _idsBuzon =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
        private readonly CandadoPorClave _turnos = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();

        public CrmMailCanal(IServiceScopeFactory scopes, ICrmServicioConfig servicio)
        {
            this.scopes = scopes;
            this.servicio = servicio;
        }

        public void Nuevos(string alias, int usuario, IReadOnlyList<(string Buzon, string MensajeId)> nuevos)
        {
            var cfg = servicio.Leer(alias);

            // Si lo miró otro usuario, o la casilla no está cargada, esto no es de acá.
            if (string.IsNullOrWhiteSpace(cfg.BuzonCrm) || (int?)cfg.UsuarioBuzonCrm != usuario || nuevos.Count == 0)
                return;

            // Otro hilo, porque acá viene la casilla, el SMTP y la base: quien avisa no espera.
            using var flujo = System.Threading.ExecutionContext.SuppressFlow();
            _ = Task.Run(async () =>
            {
                try
                {
                    // Sólo los mensajes de los buzones de la casilla del CRM: no los del resto de los
                    // buzones del usuario.
                    var ids = await IdsDelBuzonAsync(alias, usuario);
                    // Only messages from mailboxes that are the CRM mailbox go in. Each one fails
                    // on its own without stopping the rest.
                    foreach (var (buzon, id) in nuevos.Where(n => ids.Contains(n.Buzon)))
                    {
                        try
                        {
                            await IngresarAsync(alias, buzon, id, null, null);
                        }
                        catch (Exception ex)
                        {
                            MyLogger.logger.Error(ex, "CRM: no se pudo pasar al ticket el mail {Mensaje} de {Alias}", id, alias);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "CRM: no se pudieron revisar los mails nuevos del buzón del CRM de {Alias}", alias);
                }
            });
        }

        /// <summary>
        /// Los ids de los buzones que son la casilla del CRM, para saber si lo que le llega al
        /// usuario es de ella y no de alguno de sus otros buzones.
        /// </summary>
        private async Task<HashSet<string>> IdsDelBuzonAsync(string alias, int usuario)
        {
            // Same normalized key as Olvidar, so clearing the cache matches what was stored.
            var clave = alias.Trim().ToLowerInvariant();
            if (_idsBuzon.TryGetValue(clave, out var cache) && cache.Hasta > DateTime.UtcNow)
                return cache.Ids;

            var direccion = servicio.Leer(alias).BuzonCrm;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(direccion))
            {
                await using (var scope = scopes.CreateAsyncScope())
                {
                    var mail = scope.ServiceProvider.GetRequiredService<IAgendaMailService>();
                    using var _ = AgendaMailService.ComoUsuario(alias, usuario);
                    var cuentas = await mail.CuentasAsync();
                    foreach (var b in cuentas.Cuentas.SelectMany(c => c.Buzones))
                        // Se cruza por la dirección, no por el nombre: el nombre lo pone quien cargó
                        // el buzón, la dirección es la de la casilla.
                        if (string.Equals(b.Direccion?.Trim(), direccion, StringComparison.OrdinalIgnoreCase))
                            ids.Add(b.Id);
                }
            }

            // An empty set is cached too, so an alias with no matching mailbox is asked again only
            // after ten minutes.
            _idsBuzon[clave] = (ids, DateTime.UtcNow.AddMinutes(10));
            return ids;
        }

        /// <summary>
        /// Para cuando se cargó otro buzón: los ids eran de la casilla vieja y no sirven.
        /// </summary>
        public void Olvidar(string alias)
        {
            var clave = alias.Trim().ToLowerInvariant();
            // Both caches are cleared, so the next check reloads the ids and the next sweep
            // restarts its window.
            _idsBuzon.TryRemove(clave, out _);
            _ultimaRevision.TryRemove(clave, out _);
        }

        /// <summary>
        /// Trae un mail y lo deja como ticket, con el contacto -o la cuenta- al que le escribió.
        /// Lo usan el motor al levantar el buzón y la pantalla para pasar uno a mano.
        /// </summary>
        public async Task<TicketDesdeMailResponseDTO> IngresarAsync(
            string alias, string buzon, string mensajeId,
            int? agenteNumero, string link, CancellationToken ct = default, int? usuarioManual = null)
        {
            // Si el mismo mail ya entró a un ticket no se arma otro. Lo que se pasa a mano no se mira.
            if (agenteNumero == null)
            {
                // The duplicate check runs before the per-alias turn is taken, so a mail that
                // already has a ticket costs no wait. The key matches the externalMessageId
                // written below ("mail:" plus the message id).
                using var esperar = scopes.CreateScope();
                var medios = esperar.ServiceProvider.GetRequiredService<SabioAPI.Interfaces.CRM.ICrmMediaStorageService>();
                if (medios.BuscarDetallePorIdMensaje(alias, new[] { "mail:" + mensajeId }) != null)
                    return new TicketDesdeMailResponseDTO();
            }

            // Uno a la vez, por alias.
            using var _ = await _turnos.TomarAsync(alias.Trim().ToLowerInvariant(), ct);

            await using var scope = scopes.CreateAsyncScope();
            var mail = scope.ServiceProvider.GetRequiredService<IAgendaMailService>();
            var tickets = scope.ServiceProvider.GetRequiredService<ICRMTicketsService>();
            var config = servicio.Leer(alias);

            // Automatic intake reads the mailbox as the CRM mailbox's user. A manual pass
            // (agenteNumero set) keeps the caller's own session.
            IDisposable suplantacion = agenteNumero == null && config.UsuarioBuzonCrm is > 0
                ? AgendaMailService.ComoUsuario(alias, config.UsuarioBuzonCrm.Value)
                : null;
            using (suplantacion)
            {
                var hilo = await mail.HiloAsync(buzon, mensajeId, ct, false, false, true);
                // If the id is not found in the thread, the last message of the thread is used.
                var mensaje = hilo.Mensajes.FirstOrDefault(m => m.Id == mensajeId) ?? hilo.Mensajes.LastOrDefault();
                if (!hilo.Success || mensaje == null)
                    throw new InvalidOperationException(hilo.Error?.Detail ?? "No se pudo leer el mail.");

                // El de la propia casilla no es un contacto que escribe: sería una respuesta del
                // mismo buzón metida como ticket nuevo.
                var remitente = mensaje.De?.Direccion?.Trim().ToLowerInvariant();
                // Only automatic intake drops mail sent from the CRM mailbox itself. A manual pass
                // of such a mail still makes a ticket.
                if (agenteNumero == null && !string.IsNullOrEmpty(remitente)
                    && string.Equals(remitente, config.BuzonCrm, StringComparison.OrdinalIgnoreCase))
                    return new TicketDesdeMailResponseDTO();

                var nombre = mensaje.De?.Nombre ?? mensaje.De?.Direccion ?? "Contacto por mail";

                // Primero la agenda: si el remitente es un contacto de la agenda se usa su cuenta.
                // Si no, se le hace su propia cuenta de contacto.
                var quien = string.IsNullOrWhiteSpace(remitente) ? null : await mail.QuienAsync(remitente);
                int cuenta;
                // A known agenda contact with a positive number wins. With no sender address at
                // all, a contact account is made from the display name only.
                if (quien is { Encontrado: true, Numero: > 0 })
                    cuenta = quien.Numero;
                else if (string.IsNullOrWhiteSpace(remitente))
                    cuenta = await tickets.BuscarOCrearCuentaContactoAsync(alias, null, nombre);
                else
                    cuenta = await tickets.BuscarOCrearCuentaContactoPorMailAsync(alias, remitente, mensaje.De?.Nombre);

                var agente = agenteNumero ?? tickets.ObtenerAgenteCanalWhatsAppId();
                var (ticket, creado) = await tickets.ObtenerOCrearTicketDeChatAsync(alias, cuenta, agente, nombre, "Mail");
                // Only a newly created ticket gets the subject as its title, so later mail in the
                // same chat does not rename it.
                if (creado)
                    await tickets.ActualizarTicketInfoAsync(alias, ticket, ("Mail: " + hilo.Asunto).Trim(), null, null);

                // El cuerpo va primero, y los adjuntos uno por mensaje del ticket.
                var cuerpo = MailToolComun.HtmlATexto(mensaje.Html);
                // Example: a 5000-character body keeps its first 4000 characters plus "…".
                if (cuerpo.Length > TopeTexto)
                    cuerpo = cuerpo[..TopeTexto] + "…";
                await tickets.AgregarMensajeClienteAsync(alias, ticket,
                    ("*" + hilo.Asunto + "*\n" + cuerpo).Trim(), cuenta,
                    platformMessageId: "mail:" + mensaje.Id,
                    idProveedor: "mail:" + mensaje.Id);

                foreach (var adjunto in mensaje.Archivos)
                {
                    var bajado = await mail.AdjuntoAsync(buzon, mensaje.Id, adjunto.Id, ct);
                    // An attachment that cannot be downloaded is skipped, and the rest still go
                    // in.
                    if (bajado == null) continue;

                    // A name without an extension is stored as "bin".
                    var ext = Path.GetExtension(bajado.Value.Nombre).TrimStart('.');
                    await tickets.AgregarMensajeClienteAsync(alias, ticket, bajado.Value.Nombre, cuenta,
                        bajado.Value.Contenido, string.IsNullOrWhiteSpace(ext) ? "bin" : ext, TipoMedia(bajado.Value.Tipo),
                        "mail:" + mensaje.Id + ":" + adjunto.Id,
                        null,
                        "mail:" + mensaje.Id + ":" + adjunto.Id,
                        null,
                        bajado.Value.Nombre);
                }

                // El link a la Agenda va después de los adjuntos, como mensaje automático.
                if (!string.IsNullOrWhiteSpace(link))
                    await tickets.EnviarMensajeAutomaticoAsync(alias, ticket,
                        "Vino por mail (" + buzon + "): " + link, true);

                lock (_lock)
                {
                    var hilos = Cargar(alias);
                    // A quien lo pasó a mano, el dueño es él; al que entra solo, el usuario de la
                    // casilla del CRM.
                    var usuario = agenteNumero != null ? usuarioManual : (int?)config.UsuarioBuzonCrm;
                    // The latest mail for a ticket replaces the stored thread, so replies answer
                    // the most recent message.
                    hilos[ticket] = new HiloMail
                    {
                        Buzon = buzon, MensajeId = mensaje.Id, Conversacion = mensaje.ConversacionId,
                        Usuario = usuario,
                        Manual = agenteNumero != null,
                        Fecha = DateTime.Now,
                    };
                    Guardar(alias, hilos);
                }

                return new TicketDesdeMailResponseDTO { TicketNumero = ticket, Creado = creado, Cliente = quien?.Encontrado == true ? quien.Nombre : null };
            }
        }

        public bool SeContestaPorMail(string alias, int ticketNumero, string ultimoIdConCanal)
        {
            // Tickets with no stored thread are never answered by mail.
            lock (_lock)
                if (!Cargar(alias).ContainsKey(ticketNumero))
                    return false;

            // Se contesta por mail salvo que el último mensaje con canal haya sido por otro lado.
            return ultimoIdConCanal == null || ultimoIdConCanal.StartsWith("mail:", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<(bool Ok, string Error)> ResponderAsync(string alias, int ticketNumero, string texto, string firma, CancellationToken ct = default)
        {
            HiloMail hilo;
            lock (_lock)
                hilo = Cargar(alias).GetValueOrDefault(ticketNumero);
            if (hilo == null)
                return (false, "Este ticket no vino por mail.");

            await using var scope = scopes.CreateAsyncScope();
            var mail = scope.ServiceProvider.GetRequiredService<IAgendaMailService>();

            if (hilo.Manual)
            {
                // Lo que se pasó a mano lo contesta sólo quien lo pasó, con su propia sesión.
                var http = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext;
                var quien = AgendaMailService.Usuario(http?.User);
                // A manual entry with no stored user can be answered by anyone.
                if (hilo.Usuario is > 0 && quien.Item2 != hilo.Usuario)
                    return (false, "Este mail lo pasó al CRM otro usuario desde su buzón: sólo esa persona lo puede contestar por mail.");
            }

            // Lo que entró solo se contesta como el usuario de la casilla del CRM.
            IDisposable suplantacion = !hilo.Manual && hilo.Usuario is > 0 ? AgendaMailService.ComoUsuario(alias, hilo.Usuario.Value) : null;

            // Responder no es un mail nuevo: va como respuesta al mensaje que trajo el ticket.
            using (suplantacion)
            {
                // The text is HTML-encoded before line breaks become <br>, so user text cannot
                // inject markup.
                var html = WebUtility.HtmlEncode(texto).Replace("\n", "<br>");
                if (!string.IsNullOrWhiteSpace(firma))
                    html += "<br><br>" + WebUtility.HtmlEncode(firma);

                var enviado = await mail.EnviarAsync(new MailEnviarRequestDTO
                {
                    Buzon = hilo.Buzon,
                    Modo = MailModo.Responder,
                    MensajeId = hilo.MensajeId,
                    Html = "<div>" + html + "</div>",
                }, ct);

                return enviado.Success ? (true, null) : (false, enviado.Error?.Detail ?? "No se pudo mandar el mail.");
            }
        }

        public async Task<(bool Ok, string Error)> EscribirAsync(string alias, int ticketNumero, string para, string texto, string firma, string asunto = null, CancellationToken ct = default)
        {
            var cfg = servicio.Leer(alias);

            var html = WebUtility.HtmlEncode(texto).Replace("\n", "<br>");
            if (!string.IsNullOrWhiteSpace(firma))
                html += "<br><br>" + WebUtility.HtmlEncode(firma);

            // El asunto lleva el #N del ticket al final.
            var tema = string.IsNullOrWhiteSpace(asunto) ? $"Tu consulta (#{ticketNumero})" : $"{asunto.Trim()} (#{ticketNumero})";

            await using var scope = scopes.CreateAsyncScope();

            // La casilla del CRM, cuando la hay: se escribe por ella y el cliente contesta a esa
            // misma. Si no, el correo que tenga el servidor.
            if (!string.IsNullOrWhiteSpace(cfg.BuzonCrm) && cfg.UsuarioBuzonCrm is > 0)
            {
                var mail = scope.ServiceProvider.GetRequiredService<IAgendaMailService>();
                using var _ = AgendaMailService.ComoUsuario(alias, cfg.UsuarioBuzonCrm.Value);
                var enviado = await mail.EnviarAsync(new MailEnviarRequestDTO
                {
                    Buzon = cfg.BuzonCrm,
                    Modo = MailModo.Nuevo,
                    Para = new List<MailDireccionDTO> { new() { Direccion = para } },
                    Asunto = tema,
                    Html = "<div>" + html + "</div>",
                }, ct);
                return enviado.Success ? (true, null) : (false, enviado.Error?.Detail ?? "No se pudo mandar el mail.");
            }

            var correo = scope.ServiceProvider.GetRequiredService<IFenriTecSender>();
            if (!correo.IsConfigured)
                return (false, "Este servidor no tiene Sabio Mail para mandar el mail, ni hay un buzón del CRM conectado en la Agenda.");

            var responderA = await DireccionDeRespuestaAsync(alias);
            // Without a reply-to address nothing is sent, so customer replies cannot go nowhere.
            if (responderA == null)
                return (false, "Falta a qué mail te contestan: cargá el buzón en CRM › Ajustes › Servicio o el correo de la empresa en Parámetros › SMTPSERVER (Memo 2).");

            var p = await scope.ServiceProvider.GetRequiredService<ISistemaConfigService>().GetParametrosAsync(alias);
            p.TryGetValue("SMTPSERVER", out var smtp);
            var remitente = SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverFromName(smtp);

            // Si la empresa está en ambiente de pruebas, el mail no le llega al contacto: va a la
            // casilla de pruebas, marcado.
            bool esPruebas;
            await using (var db = scope.ServiceProvider.GetRequiredService<ISabioDbContextFactory>().CreateDbContext(alias))
                esPruebas = SabioAPI.Services.Afip.AfipAmbienteHelper.EsTesting(db);

            // In a test environment the recipient and subject are rewritten here, so the real
            // contact never receives the mail.
            var (para2, asunto2, cuerpo) = SabioAPI.Services.Mail.FenriTecPruebasHelper.Resolver(esPruebas, para, tema, "<div>" + html + "</div>", null, true);
            var mandado = await correo.SendAsync(new QuataTia.DTOs.Mail.FenriTecEnviarRequestDTO
            {
                Para = para2, Asunto = asunto2, Cuerpo = cuerpo, EsHtml = true,
                FromName = remitente, ReplyTo = responderA, Empresa = remitente,
            }, ct);

            if (mandado.Success)
                return (true, null);

            // El detalle de por qué no, cuando lo hay.
            var motivo = mandado.Error?.Detail ?? mandado.Mensaje;
            return (false, string.IsNullOrWhiteSpace(motivo)
                ? "No se pudo mandar el mail."
                : "No se pudo mandar el mail: " + motivo);
        }

        /// <summary>
        /// A qué mail le vuelven las contestaciones de la empresa: la casilla del CRM cuando la
        /// hay y si no, la que sale del SMTPSERVER de los parámetros.
        /// </summary>
        public async Task<string> DireccionDeRespuestaAsync(string alias)
        {
            var cfg = servicio.Leer(alias);
            if (!string.IsNullOrWhiteSpace(cfg.BuzonCrm))
                return cfg.BuzonCrm;
            await using var scope = scopes.CreateAsyncScope();
            var p = await scope.ServiceProvider.GetRequiredService<ISistemaConfigService>().GetParametrosAsync(alias);
            p.TryGetValue("SMTPSERVER", out var smtp);
            return SabioAPI.Services.Mail.FenriTecRemitenteHelper.ResolverReplyTo(smtp);
        }

        public void OlvidarTicket(string alias, int ticketNumero)
        {
            lock (_lock)
            {
                var hilos = Cargar(alias);
                if (hilos.Remove(ticketNumero))
                    Guardar(alias, hilos);
            }
        }

        /// <summary>
        /// El ticket al que pertenece este mail, si ya vino por acá. Sirve para saber si una
        /// respuesta del cliente es a un ticket abierto, o si es el inicio de uno nuevo.
        /// </summary>
        public int? TicketDeConversacion(string alias, string conversacionId)
        {
            lock (_lock)
                return Cargar(alias)
                    .Where(h => string.Equals(h.Value.Conversacion, conversacionId, StringComparison.Ordinal))
                    .OrderByDescending(h => h.Value.Fecha)
                    .Select(h => (int?)h.Key)
                    .FirstOrDefault();
        }

        public async Task RevisarAsync(string alias, CancellationToken ct)
        {
            var config = servicio.Leer(alias);
            // Nothing is swept unless both the mailbox address and a positive user are set.
            if (string.IsNullOrWhiteSpace(config.BuzonCrm) || config.UsuarioBuzonCrm is not > 0)
                return;

            var ahora = DateTime.UtcNow;
            // With no earlier sweep for this alias, the first one looks two hours back, so mail
            // from just before a restart is still picked up; later sweeps start where the last
            // successful one ended.
            var desde = _ultimaRevision.TryGetValue(alias, out var ultima) ? ultima : ahora.AddHours(-2);
            // No más seguido que IntervaloRevision.
            if (ahora - desde < IntervaloRevision)
                return;

            await using var scope = scopes.CreateAsyncScope();
            var mail = scope.ServiceProvider.GetRequiredService<IAgendaMailService>();
            var usuario = config.UsuarioBuzonCrm.Value;

            // Este barrido no lo dispara nadie por HTTP: la casilla se mantiene viva desde acá.
            await mail.MantenerEnVivoAsync(alias, usuario, ct);

            MailNovedadesDTO novedades;
            using (AgendaMailService.ComoUsuario(alias, usuario))
                novedades = await mail.NovedadesAsync(desde, ct);

            if (!novedades.Success)
            {
                MyLogger.logger.Warning("CRM: no se pudo revisar el buzón {Buzon} de {Alias}: {Error}",
                    config.BuzonCrm, alias, novedades.Error?.Detail);
                return;
            }
            // The mark only moves after a successful read. A failed sweep leaves it in place, so
            // the next one asks for the same window again. The mailbox's own cut-off is used when
            // it gives one, so mail arriving during the call is not skipped.
            _ultimaRevision[alias] = novedades.Hasta == default ? ahora : novedades.Hasta;

            var ids = await IdsDelBuzonAsync(alias, usuario);

            // Materialized first, so the loop does not hold the lazy query open while awaiting
            // each intake.
            foreach (var (buzon, id) in novedades.Buzones.Where(b => ids.Contains(b.Buzon)).SelectMany(b => b.Nuevos.Select(n => (b.Buzon, n.Id)))
                             .ToList())
            {
                try
                {
                    await IngresarAsync(alias, buzon, id, null, null, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Warning(ex, "CRM: no se pudo pasar al ticket el mail {Mensaje} de {Alias}", id, alias);
                }
            }
        }

        private static string TipoMedia(string mime)
        {
            // A null MIME type counts as a document.
            var tipo = (mime ?? string.Empty).ToLowerInvariant();
            if (tipo.StartsWith("image/")) return "imagen";
            if (tipo.StartsWith("audio/")) return "audio";
            if (tipo.StartsWith("video/")) return "video";
            return "documento";
        }

        /// <summary>
        /// One dictionary per alias, read from disk once and then shared. Every read or change goes
        /// through _lock, because the dictionary itself is not thread-safe. An unreadable or
        /// corrupt file gives an empty map instead of an error, and the next save overwrites it.
        /// </summary>
        private Dictionary<int, HiloMail> Cargar(string alias)
            => _hilos.GetOrAdd(alias.Trim().ToLowerInvariant(), a =>
            {
                try
                {
                    var path = Ruta(a);
                    return File.Exists(path)
                        ? JsonSerializer.Deserialize<Dictionary<int, HiloMail>>(File.ReadAllText(path)) ?? new()
                        : new Dictionary<int, HiloMail>();
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "CRM: no se pudieron leer los hilos de mail de {Alias}", a);
                    return new Dictionary<int, HiloMail>();
                }
            });

        private static void Guardar(string alias, Dictionary<int, HiloMail> hilos)
        {
            // Se recorta por fecha, así no crece sin fin.
            if (hilos.Count > TopeHilos)
                foreach (var viejo in hilos.OrderBy(h => h.Value.Fecha).Take(hilos.Count - TopeHilos).Select(h => h.Key).ToList())
                    hilos.Remove(viejo);

            try
            {
                var path = Ruta(alias);
                // The file is written beside the target and then moved over it, so a crash
                // mid-write leaves the old file whole rather than a truncated one.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(hilos, Json));
                File.Move(path + ".tmp", path, true);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "CRM: no se pudieron guardar los hilos de mail de {Alias}", alias);
            }
        }

        private static string Ruta(string alias)
            => Path.Combine(FuncionesComunes.PUBLIC_PATH, "crm-mail-hilos-" + alias.Trim().ToLowerInvariant() + ".json");

        private sealed class HiloMail
        {
            public string Buzon { get; set; } = string.Empty;
            public string MensajeId { get; set; } = string.Empty;
            /// <summary>
            /// La conversación del mail: para saber que un mail nuevo del mismo cliente es la
            /// respuesta de un ticket que ya hay, y no el inicio de uno.
            /// </summary>
            public string Conversacion { get; set; }
            /// <summary>
            /// El usuario de la agenda con el que se contesta: quien lo pasó a mano, o el de la
            /// casilla del CRM.
            /// </summary>
            public int? Usuario { get; set; }
            public bool Manual { get; set; }
            public DateTime Fecha { get; set; }
        }
    }
}
