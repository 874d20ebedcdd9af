/*
 * Sends the reminders for an Agenda event through web push, WhatsApp and mail, and records what
 * went out on the event's row in the alerts table. Claiming a pending reminder and moving an event
 * to its next time are conditional updates that match the values the caller last read, so two
 * concurrent runs cannot both act on the same row. AvisarAsync, AvisarEnHoraAsync and
 * InsistirAsync first ask RedactarAsync for composed texts and fall back to fixed texts built here
 * when it returns null. Push errors are caught and logged, while WhatsApp and mail report a reason
 * string that is logged and does not stop the other channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Cubos;
using SabioAPI.Services.WhatsApp;
using SabioAPI.RalbeTia.WhatsApp;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda
{
    /// <summary>
    /// Alertas para los vendedores, en la web / app y por WhatsApp.
    ///
    /// Vive en la tabla <c>alertas</c>. Solo son de la Agenda los registros marcados
    /// con <see cref="Marca"/> en el <c>priori</c>.
    /// </summary>
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        private const int AvisosALaVez = 4;

        private const short AvisadoPrevio = 1;

        internal const short AvisadoEnHora = 2;

        /// <summary>
        /// 9437184 bytes is 9 × 1024 × 1024. AvisarAsync passes it to AgendaArchivos.ParaMailAsync
        /// as the size limit for the event's files attached to a reminder mail.
        /// </summary>
        private const long MaxBytesAdjuntosMail = 9437184L;

        private const string PrefijoIcs = "AGICS";

        /// <summary>
        /// Each method opens its own context from dbFactory for the given alias (the company in the
        /// log messages) and disposes it with await using, so no context is shared between calls.
        /// </summary>
        private ISabioDbContextFactory dbFactory;
        private IHttpContextAccessor httpContextAccessor;
        private ISistemaConfigService config;
        private ICrmWebPushService webPush;
        private IAgendaMailer mailer;
        private ISelrovikWhatsAppAvisos selrovik;
        private IAgendaRedactor redactor;
        private IAgendaVideollamadasService videollamadas;
        private Microsoft.Extensions.Configuration.IConfiguration configuration;
        private ICrmPlannerAccesoService plannerAcceso;

        /// <summary>
        /// Marca en el <c>priori</c> de los registros de la Agenda.
        /// </summary>
        internal const string Marca = "AGENDA";

        /// <summary>Marca en el <c>priori</c> de los avisos de los tickets que un vendedor "gira" (snooze).</summary>
        private const string MarcaCrmTicket = "CRMSNOOZE";

        /// <summary>Marca en el <c>priori</c> de las alertas automáticas del CRM.</summary>
        private const string MarcaCrmAlerta = "CRMALERTA";

        /// <summary>
        /// El permiso que deja que un vendedor les mande recordatorios o mails a otros.
        /// </summary>
        internal const string PermisoDelegar = "AGENDADEL";

        /// <summary>
        /// La descripción que sale en la pantalla de permisos.
        /// </summary>
        internal const string DescripcionPermisoDelegar = "Agenda: recordar a otros y otros mails";

        private const string MsgAvisarAdmin = "Si vuelve a pasar, avisale al administrador.";

        private const int MaxIdExterno = 300;
        public const string MsgNoHabilitada =
            "La Agenda no está habilitada en esta instalación. Pedile al administrador "
            + "que la active en la configuración de la API (Agenda → Habilitar la Agenda).";

        /// <summary>
        /// Marca en el <c>priori</c> de los registros de las instrucciones de la Agenda.
        /// </summary>
        internal const string PrefijoInstrucciones = "AGINS";

        public const int MaxInstrucciones = 20;

        public const int MaxInstruccion = 200;

        private const int MaxSeguimientosEnMemoria = 1000;

        private const int MaxEventosContacto = 5;

        private const int MaxEventosCliente = 20;

        /// <summary>
        /// DominioExisteAsync also uses this value as its DNS wait, passed to Task.Delay as 2000
        /// milliseconds.
        /// </summary>
        private const int MaxClientesContactoEnMemoria = 2000;

        /// <summary>
        /// Reserva el aviso pendiente: se graba con condición — que el <c>detall</c> siga
        /// siendo el de esta lectura —, así que dos avisos a la vez no lo toman los dos.
        /// </summary>
        private async Task<bool> ReservarPendienteAsync(string alias, AlertasModel fila, Payload p, CancellationToken ct)
        {
            // Number and Detall are copied before the update so the WHERE clause compares against
            // exactly what this caller read. If another run already rewrote Detall, no row
            // matches.
            int num = fila.Numero;
            string det = fila.Detall;
            // The JSON written is the payload as returned by SinPendiente, and it becomes the
            // row's new Detall.
            string json = Serializar(SinPendiente(p));

            await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias);
            // ExecuteUpdateAsync issues one UPDATE in the database without loading or tracking the
            // row and returns the affected count. The Priori check keeps rows that are not from
            // the Agenda out.
            int filas = await db.Alertas
                .Where(a => a.Numero == num && a.Detall == det && a.Priori == Marca)
                .ExecuteUpdateAsync(u => u.SetProperty(a => a.Detall, json), ct);
            // Any count other than 1 counts as not reserved, and the caller should not send the
            // reminder.
            bool reservado = filas == 1;
            if (reservado)
            {
                // The in-memory row and payload are brought in line with what was written only
                // after the update succeeds, so the rest of this run sees the reservation without
                // reading the row again.
                fila.Detall = json;
                p.Pa = null;
                p.Pv = 0;
                p.Pi = 0;
            }
            return reservado;
        }

        /// <summary>
        /// El aviso cuando el evento sigue pendiente: en la app si el vendedor tiene
        /// suscripciones, y por WhatsApp si el evento lo pide.
        /// </summary>
        private async Task InsistirAsync(string alias, AlertasModel fila, Payload p, CancellationToken ct)
        {
            string? asunto = fila.Asunto?.Trim();
            // A null, empty or whitespace-only subject trims to empty and falls back to "Evento".
            string titulo = string.IsNullOrEmpty(asunto) ? "Evento" : asunto;
            string era = FechaHora(fila).ToString("dddd d/M 'a las' HH:mm", Ar);
            // The composed text is requested once, before any channel. A null result makes each
            // channel use its own fixed text below.
            AgendaAvisoRedactado? redactado = await RedactarAsync(alias, fila, p, AgendaMomentoAviso.Insistencia, null, null, ct);
            // Push only goes out when the user has subscriptions. RedactarAsync makes the same
            // check to decide whether to compose at all.
            if (this.webPush.TieneSuscripciones(alias, fila.Usuari))
            {
                try
                {
                    await this.webPush.NotificarUsuarioAsync(
                        alias,
                        fila.Usuari,
                        "Sigue pendiente: " + titulo,
                        redactado?.Celular ?? "Era el " + era + ". Marcalo hecho o posponelo.",
                        $"/agenda?item={fila.Numero}",
                        $"agenda-{fila.Numero}",
                        ct,
                        AccionesAviso,
                        null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Push errors are logged and swallowed so the WhatsApp step still runs.
                    // Cancellation is let through by the filter.
                    MyLogger.logger.Warning(ex, "Agenda · no salió la insistencia del evento {Numero} (empresa {Alias})", fila.Numero, alias);
                }
            }
            if (p.Pw)
            {
                // The fixed text puts the subject in bold and repeats when the event was due,
                // using the same format as era above.
                await WhatsAppAsync(alias, fila, redactado?.WhatsApp ?? $"🔁 Sigue pendiente: *{titulo}*\nEra el {era}.", ct);
            }
        }

        /// <summary>
        /// La redacción del aviso (ver <see cref="IAgendaRedactor"/>): el momento y, si lo hay,
        /// quién le habla y sobre qué. No la pide si no le llega a nadie: ni por WhatsApp ni
        /// por la app.
        /// </summary>
        private async Task<AgendaAvisoRedactado?> RedactarAsync(string alias, AlertasModel fila, Payload p, AgendaMomentoAviso momento, string? deParte, string? sobre, CancellationToken ct)
        {
            // No text is composed when p.Pw is not set and the user has no push subscriptions,
            // because neither channel would carry it.
            if (!p.Pw && !this.webPush.TieneSuscripciones(alias, fila.Usuari))
            {
                return null;
            }
            DateTime cuando = FechaHora(fila);
            string? asunto = fila.Asunto?.Trim();
            // A valid link becomes the meeting name from AgendaReglas.Reunion, or "un link" when
            // that returns null. Without a valid link there is no meeting at all.
            string? reunion = !AgendaReglas.LinkValido(p.W)
                ? null
                : AgendaReglas.Reunion(p.W!.Trim()) ?? "un link";
            // The end is the start plus Du minutes, defaulting to 30 when Du is 0 or negative. For
            // example, a 10:00 event with Du 0 ends at 10:30, and with Du 45 it ends at 10:45.
            AgendaAvisoDatos datos = new AgendaAvisoDatos(
                momento,
                string.IsNullOrEmpty(asunto) ? "Evento" : asunto,
                cuando,
                cuando.AddMinutes(p.Du > 0 ? p.Du : 30),
                CubosService.AhoraArgentina(DateTime.UtcNow),
                string.IsNullOrWhiteSpace(p.N) ? null : AgendaNotas.Plano(p.N!),
                reunion,
                deParte,
                sobre,
                p.R == AgendaRepeticion.Nunca ? null : AgendaReglas.Descripcion(p.R, p.D, p.A));
            // Notes go in as plain text, and the repetition phrase is only included when the event
            // repeats.
            return await this.redactor.RedactarAsync(alias, fila.Usuari, datos, ct);
        }

        /// <summary>Manda el aviso por WhatsApp y deja en el log por qué no salió.</summary>
        private async Task WhatsAppAsync(string alias, AlertasModel fila, string texto, CancellationToken ct)
        {
            // A null result means it went out. Any other value is the reason it did not, and here
            // it is only logged.
            string? desde = await this.selrovik.AvisarAsync(alias, fila.Usuari, texto, null, fila.Numero, ct);
            if (desde != null)
            {
                MyLogger.logger.Warning("Agenda · no salió por WhatsApp el aviso del evento {Numero} (empresa {Alias}): {Motivo}", fila.Numero, alias, desde);
            }
        }

        /// <summary>
        /// El aviso de la hora del evento: en la app si el vendedor tiene suscripciones, y
        /// por WhatsApp si el evento lo pide.
        /// </summary>
        private async Task AvisarEnHoraAsync(string alias, AlertasModel fila, Payload p, CancellationToken ct)
        {
            string? asunto = fila.Asunto?.Trim();
            string titulo = string.IsNullOrEmpty(asunto) ? "Evento" : asunto;
            DateTime cuando = FechaHora(fila);
            DateTime fin = cuando.AddMinutes(p.Du > 0 ? p.Du : 30);
            // Unlike RedactarAsync, this keeps the link itself, because it is appended to the
            // WhatsApp message further down.
            string? link = AgendaReglas.LinkValido(p.W) ? p.W!.Trim() : null;
            string? reunion = AgendaReglas.Reunion(link);
            AgendaAvisoRedactado? redactado = await RedactarAsync(alias, fila, p, AgendaMomentoAviso.Ahora, null, null, ct);
            if (this.webPush.TieneSuscripciones(alias, fila.Usuari))
            {
                try
                {
                    await this.webPush.NotificarUsuarioAsync(
                        alias,
                        fila.Usuari,
                        "Ahora: " + titulo,
                        redactado?.Celular ?? $"Empieza a las {cuando:HH:mm} (hasta las {fin:HH:mm}){(reunion == null ? string.Empty : " · por " + reunion)}.",
                        $"/agenda?item={fila.Numero}",
                        $"agenda-{fila.Numero}",
                        ct,
                        AccionesAviso,
                        null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Warning(ex, "Agenda · no salió el aviso de la hora del evento {Numero} (empresa {Alias})", fila.Numero, alias);
                }
            }
            if (p.Pw)
            {
                string texto = redactado?.WhatsApp
                    ?? $"⏰ Ahora: *{titulo}*\nEmpieza a las {cuando:HH:mm} (hasta las {fin:HH:mm}){(reunion == null ? string.Empty : " · por " + reunion)}.";
                // The link is appended after either text, so a composed WhatsApp message also
                // carries it.
                await WhatsAppAsync(alias, fila, texto + (link == null ? string.Empty : "\n" + link), ct);
            }
        }

        /// <summary>
        /// Pasa el evento a <paramref name="siguiente"/> y devuelve si se hizo. Se chequea que la
        /// fila todavía sea la que se miró, para no pasarlo dos veces.
        /// </summary>
        private async Task<bool> PasarAlProximoAsync(string alias, AlertasModel fila, DateTime siguiente, CancellationToken ct)
        {
            await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias);
            int numero = fila.Numero;
            // The old date and time act as a concurrency check: the update only matches while
            // Vencim and Hora are still what this caller read, so a run that already moved the
            // event leaves the second one with 0 rows.
            DateTime? vencim = fila.Vencim;
            TimeSpan? hora = fila.Hora;
            // The next time is split into the date column and the time-of-day column. For example,
            // 14:45 on the following day becomes Vencim at that day's midnight and Hora 14:45.
            DateTime dia = siguiente.Date;
            TimeSpan horaNueva = siguiente.TimeOfDay;
            int filas = await db.Alertas
                .Where(a => a.Numero == numero && a.Vencim == vencim && a.Hora == hora && a.Priori == Marca)
                .ExecuteUpdateAsync(u => u
                    .SetProperty(a => a.Vencim, dia)
                    .SetProperty(a => a.Hora, horaNueva)
                    .SetProperty(a => a.Leido, (short)0), ct);
            bool pasado = filas == 1;
            if (pasado)
            {
                // Both the assignee (Usuari) and the creator (Propie) are published, and only when
                // the move took effect.
                Publicar(alias, [fila.Usuari, fila.Propie]);
            }
            return pasado;
        }

        /// <summary>
        /// Deja el resultado del aviso en la fila del evento. Si la fila ya no la encuentra,
        /// o no es de la Agenda, se deja como estaba.
        /// </summary>
        private async Task AnotarResultadoAsync(string alias, int numero, string texto, CancellationToken ct)
        {
            try
            {
                await using SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias);
                AlertasModel? fila = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == numero, ct);
                // A missing row also returns here, because null differs from Marca.
                if (fila?.Priori != Marca)
                {
                    return;
                }
                Payload? p = LeerPayload(fila.Detall);
                if (p == null)
                {
                    return;
                }
                // The result text is passed through Limpiar with a limit of 160 before being
                // stored in the payload.
                p.U = Limpiar(texto, 160);
                fila.Detall = Serializar(p);
                await db.SaveChangesAsync(ct);
                Publicar(alias, [fila.Usuari, fila.Propie]);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Errors are logged and never reach the caller, since the reminder has already
                // been sent by then. Cancellation still propagates.
                MyLogger.logger.Warning(ex, "Agenda · no se pudo anotar el resultado del aviso {Numero} (empresa {Alias})", numero, alias);
            }
        }

        /// <summary>
        /// El aviso previo del evento, o su prueba: en la app, por WhatsApp y por mail, según lo que
        /// pide el evento. Devuelve si salió por algún lado y el resultado que queda anotado.
        /// </summary>
        private async Task<(bool Ok, string Mensaje)> AvisarAsync(string alias, AlertasModel fila, bool prueba, CancellationToken ct)
        {
            Payload? p = LeerPayload(fila.Detall);
            // An unreadable payload ends the call before any channel is tried, and its message is
            // what gets recorded.
            if (p == null) return (false, "No se pudo leer el evento.");
            string? asunto = fila.Asunto?.Trim();
            string titulo = string.IsNullOrEmpty(asunto) ? "Evento" : asunto;
            DateTime cuando = FechaHora(fila);
            // The event is mapped to its DTO and its links are filled in through a short-lived
            // context. That DTO feeds the "es sobre" text, the .ics attachment and the Google
            // Calendar link.
            AgendaItemDTO? item = Mapear(fila, fila.Usuari, alias);
            await using (SabioDbContext.SabioDbContext db = this.dbFactory.CreateDbContext(alias))
                if (item != null) await CompletarVinculosAsync(db, [item]);
            string? sobre = item == null ? null : AgendaReglas.TextoVinculos(item.Vinculos);
            (string Nombre, string Mail) creador = await CreadorAsync(alias, fila.Propie);
            // "Te lo manda" only appears when someone else created the event for the assignee.
            string? deParte = fila.Propie != fila.Usuari ? creador.Nombre?.Trim() : null;
            // Collects a short description of each channel that worked. The final result and its
            // message are built from it.
            List<string> salio = new List<string>();
            AgendaAvisoRedactado? redactado = await RedactarAsync(alias, fila, p, AgendaMomentoAviso.Previo, deParte, sobre, ct);
            if (this.webPush.TieneSuscripciones(alias, fila.Usuari))
            {
                try
                {
                    await this.webPush.NotificarUsuarioAsync(alias, fila.Usuari, (prueba ? "Prueba: " : string.Empty) + titulo,
                        redactado?.Celular ?? "Es el " + cuando.ToString("dddd d/M 'a las' HH:mm", Ar) + ".",
                        $"/agenda?item={fila.Numero}", $"agenda-{fila.Numero}", ct, AccionesAviso, null);
                    // "en la app" is only added when NotificarUsuarioAsync returned without
                    // throwing.
                    salio.Add("en la app");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Warning(ex, "Agenda · no salió en la app el aviso del evento {Numero} (empresa {Alias})", fila.Numero, alias);
                }
            }
            if (p.Pw)
            {
                string? motivo = await this.selrovik.AvisarAsync(alias, fila.Usuari, redactado?.WhatsApp ?? TextoWhatsApp(titulo, cuando, p, deParte, sobre, prueba), null, fila.Numero, ct);
                if (motivo == null) salio.Add("por WhatsApp");
                else MyLogger.logger.Warning("Agenda · no salió por WhatsApp el aviso del evento {Numero} (empresa {Alias}): {Motivo}", fila.Numero, alias, motivo);
            }
            // Mail only goes out when p.Pm is set. Each address in p.M goes through MailValido,
            // and the nulls it returns are dropped by OfType.
            List<string> para = p.Pm ? (p.M ?? new List<string>()).Select(MailValido).OfType<string>().ToList() : new List<string>();
            // With p.Mu, the assignee's own valid mail is added unless it is already in the list,
            // comparing without regard to case.
            if (p.Pm && p.Mu && (await CreadorAsync(alias, fila.Usuari)).Mail is { } suyo && MailValido(suyo) is { } suyoValido
                && !para.Contains(suyoValido, StringComparer.OrdinalIgnoreCase))
                para.Add(suyoValido);
            if (para.Count > 0)
            {
                // archivos names every file of the event, while adjuntos holds only what
                // ParaMailAsync returns under the 9 MB limit. That is why the note can say either
                // that the files are attached or that they are downloaded from the Agenda.
                List<string> archivos = p.F > 0 ? AgendaArchivos.Listar(alias, p.F).Select(a => a.Nombre).ToList() : new List<string>();
                List<AgendaAdjunto> adjuntos = p.F > 0 ? await AgendaArchivos.ParaMailAsync(alias, p.F, MaxBytesAdjuntosMail, ct) : new List<AgendaAdjunto>();
                // This is computed before evento.ics is added, so the .ics alone never counts as
                // carrying files.
                bool llevaArchivos = adjuntos.Count > 0;
                string? google = item == null ? null : AgendaIcs.Google(item, null);
                if (item != null) adjuntos.Add(new AgendaAdjunto("evento.ics", Encoding.UTF8.GetBytes(AgendaIcs.UnEvento(item, null)), "text/calendar; charset=UTF-8"));
                List<string> enviados = new List<string>();
                // Each recipient gets a separate mail with their own address in the footer and a
                // note listing the others.
                foreach (string mail in para)
                {
                    // This comparison is exact and case-sensitive, unlike the duplicate check
                    // above.
                    List<string> otros = para.Where(x => x != mail).ToList();
                    string html = CuerpoMail(titulo, cuando, p, deParte, mail, prueba, sobre, archivos, llevaArchivos, google)
                        + (otros.Count > 0 ? NotaTambienA(otros) : string.Empty);
                    // A failure is reported in envio.Error rather than thrown, so one bad address
                    // does not stop the rest.
                    AgendaEnvio envio = await this.mailer.EnviarDeAsync(alias, fila.Propie, [mail], MailValido(creador.Mail), (prueba ? "Prueba: " : string.Empty) + titulo, html, adjuntos, ct);
                    if (envio.Error == null) enviados.Add(mail);
                    else MyLogger.logger.Warning("Agenda · no salió el mail del evento {Numero} a {Mail} (empresa {Alias}): {Motivo}", fila.Numero, mail, alias, envio.Error);
                }
                if (enviados.Count > 0)
                {
                    // Only the addresses that actually went out are listed, both in the result and
                    // to the creator.
                    salio.Add("por mail a " + string.Join(", ", enviados));
                    // The creator gets the list of addresses it went to, unless it only went to them.
                    if (MailValido(creador.Mail) is { } suMail && enviados.Any(x => !string.Equals(x, suMail, StringComparison.OrdinalIgnoreCase)))
                        await this.mailer.EnviarComoEmpresaAsync(alias, suMail, null, (prueba ? "Prueba: " : "Enviado: ") + titulo,
                            CuerpoAvisoCreador(titulo, cuando, enviados, prueba), new List<AgendaAdjunto>(), ct);
                }
            }
            // The result reads "Avisado" followed by the channels that worked, joined with commas,
            // and the current time in dd/MM HH:mm. It is false only when no channel worked.
            return salio.Count == 0
                ? (false, "No salió el aviso: no hay dónde mandarlo o falló el envío.")
                : (true, $"Avisado {string.Join(", ", salio)} ({Ahora():dd/MM HH:mm}).");
        }

        /// <summary>
        /// El texto del aviso por WhatsApp.
        /// </summary>
        private static string TextoWhatsApp(string titulo, DateTime cuando, Payload p, string? deParte, string? sobre, bool prueba)
        {
            // The first letter of the day name is upper-cased by hand. For a 10:00 event with Du
            // 45, the second line ends in "a las 10:00 (hasta las 10:45)".
            string fecha = cuando.ToString("dddd d/M", Ar);
            DateTime hasta = cuando.AddMinutes(p.Du > 0 ? p.Du : 30);
            string? link = AgendaReglas.LinkValido(p.W) ? p.W!.Trim() : null;
            StringBuilder c = new StringBuilder();
            // In a test, a first line says the event did not change.
            if (prueba) c.Append("(Prueba: el evento no cambió)\n");
            c.Append("🔔 *").Append(titulo).Append("*\n")
             .Append(char.ToUpper(fecha[0])).Append(fecha[1..])
             .Append(" a las ").Append(cuando.ToString("HH:mm"))
             .Append(" (hasta las ").Append(hasta.ToString("HH:mm")).Append(')');
            if (p.R != AgendaRepeticion.Nunca)
            {
                // The repetition phrase is lower-cased so it reads as part of the same sentence.
                c.Append(" · ").Append(AgendaReglas.Descripcion(p.R, p.D, p.A).ToLower(Ar));
            }
            if (deParte != null)
            {
                c.Append("\nTe lo manda ").Append(deParte).Append('.');
            }
            if (!string.IsNullOrWhiteSpace(sobre))
            {
                c.Append("\nEs sobre ").Append(sobre).Append('.');
            }
            if (!string.IsNullOrWhiteSpace(p.N))
            {
                c.Append("\n\n").Append(AgendaNotas.Plano(p.N!));
            }
            if (link != null)
            {
                string? reunion = AgendaReglas.Reunion(link);
                // The "Unirse a …: " prefix only appears when AgendaReglas.Reunion names the
                // meeting. Otherwise the bare link is sent.
                c.Append("\n\n").Append(reunion is null ? string.Empty : $"Unirse a {reunion}: ").Append(link);
            }
            return c.ToString();
        }

        /// <summary>
        /// El cuerpo del mail del aviso.
        /// </summary>
        private static string CuerpoMail(string titulo, DateTime cuando, Payload p, string? deParte, string para, bool prueba, string? sobre, IReadOnlyList<string> archivos, bool adjuntos, string? google)
        {
            // The repetition phrase only exists for events that repeat and is shown as "Se repite:
            // …".
            string? frase = p.R == AgendaRepeticion.Nunca
                ? null
                : AgendaReglas.Descripcion(p.R, p.D, p.A);
            string? link = AgendaReglas.LinkValido(p.W) ? p.W!.Trim() : null;
            string? botonEncuentro = AgendaReglas.Reunion(link);
            // The link is HTML-encoded both in the href and in the visible text. The button label
            // names the meeting when one is recognised and otherwise reads "Abrir el link".
            string boton = link is null
                ? string.Empty
                : $"<p style=\"margin:14px 0;\"><a href=\"{HtmlDeTexto(link)}\" style=\"display:inline-block;padding:10px 18px;background:#4f46e5;color:#fff;text-decoration:none;border-radius:8px;font-weight:600;\">{(botonEncuentro is null ? "Abrir el link" : $"Unirse a {HtmlDeTexto(botonEncuentro)}")}</a><br/><span style=\"font-size:12px;color:#6b7280;\">{HtmlDeTexto(link)}</span></p>";
            // The Google Calendar link is only shown when AvisarAsync could map the event, which
            // is also when evento.ics is attached.
            string altaGoogle = google is null
                ? string.Empty
                : "<p style=\"margin:10px 0 0;font-size:12px;color:#6b7280;\"><a href=\"" + HtmlDeTexto(google) + "\" style=\"color:#4f46e5;font-weight:600;\">Agregar a Google Calendar</a> · para Apple u Outlook, abrí el archivo evento.ics adjunto.</p>";
            // The wording depends on whether any file fit in the attachments. For example, a file
            // that is too large is listed with "los bajás desde la Agenda".
            string nota = archivos.Count == 0 ? string.Empty
                : $"<p style=\"margin:0 0 6px;\">{(adjuntos ? "Van adjuntos" : "Tiene archivos: los bajás desde la Agenda")}: {HtmlDeTexto(string.Join(", ", archivos))}.</p>";
            // Each piece of text from the event or the user goes through HtmlDeTexto, and the
            // notes through AgendaNotas.Html. Optional blocks collapse to empty strings, so the
            // layout stays the same.
            return
                "<div style=\"font-family:Segoe UI,Roboto,Helvetica,Arial,sans-serif;font-size:14px;color:#1f2937;max-width:560px;\">\r\n"
              + $"  {(prueba ? "<p style=\"color:#b45309;font-size:12px;margin:0 0 10px;\">Esto es una prueba: el evento no cambió.</p>" : string.Empty)}\r\n"
              + $"  <p style=\"margin:0 0 4px;color:#6b7280;font-size:12px;text-transform:uppercase;letter-spacing:.04em;\">Evento</p>\r\n  <h2 style=\"margin:0 0 10px;font-size:20px;\">{HtmlDeTexto(titulo)}</h2>\r\n"
              + $"  <p style=\"margin:0 0 6px;\"><strong>{HtmlDeTexto(char.ToUpper(cuando.ToString("dddd d 'de' MMMM", Ar)[0]) + cuando.ToString("dddd d 'de' MMMM", Ar)[1..])}</strong> a las <strong>{cuando:HH:mm}</strong></p>\r\n"
              + $"  {(frase == null ? string.Empty : "<p style=\"margin:0 0 6px;color:#6b7280;\">Se repite: " + HtmlDeTexto(frase.ToLower(Ar)) + ".</p>")}\r\n"
              + $"  {(string.IsNullOrWhiteSpace(sobre) ? string.Empty : "<p style=\"margin:0 0 6px;\">Es sobre <strong>" + HtmlDeTexto(sobre) + "</strong>. Lo abrís desde la Agenda.</p>")}\r\n"
              + $"  {(string.IsNullOrWhiteSpace(p.N) ? string.Empty : "<div style=\"margin:12px 0;padding:10px 12px;background:#f3f4f6;border-radius:8px;line-height:1.5;\">" + AgendaNotas.Html(p.N!) + "</div>")}\r\n"
              + $"  {boton}\r\n"
              + $"  {nota}\r\n"
              + $"  {altaGoogle}\r\n"
              + $"  {(deParte == null ? string.Empty : "<p style=\"margin:12px 0 0;\">Te lo manda <strong>" + HtmlDeTexto(deParte) + "</strong>. Si respondés este mail, le llega a esa persona.</p>")}\r\n"
              + $"  <p style=\"margin:18px 0 0;color:#9ca3af;font-size:12px;\">Lo mandó la Agenda de MelvaZa para {HtmlDeTexto(para)}. Lo podés marcar como hecho o posponerlo desde la Agenda del portal.</p>\r\n"
              + "</div>";
        }

        /// <summary>
        /// Avisa que el evento se canceló (o que al usuario lo sacaron). Si falla, queda en el log.
        /// </summary>
        private async Task AvisarBajaAsync(string alias, IReadOnlyList<AlertasModel> filas, int usuario, bool sacado, bool soloInvitados = false)
        {
            try
            {
                // The notice runs with CancellationToken.None, so it does not depend on the
                // caller's token.
                await NotificarInvitados(alias, soloInvitados, usuario, sacado, filas, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Every exception is logged here and none reaches the caller.
                MyLogger.logger.Warning(ex, "Agenda · no salió el aviso de evento cancelado (empresa {Alias})", alias);
            }
        }

        /// <summary>
        /// El cuerpo del mail de un evento cancelado, o del que sacaron a alguien.
        /// </summary>
        private static string CuerpoCancelado(string titulo, DateTime cuando, string quien, bool sacado)
        {
            // The day is upper-cased by hand the same way as in the reminder mail. sacado switches
            // the heading and the sentence between a removed guest and a cancelled event.
            string fecha = cuando.ToString("dddd d 'de' MMMM", Ar);
            return
                "<div style=\"font-family:Segoe UI,Roboto,Helvetica,Arial,sans-serif;font-size:14px;color:#1f2937;max-width:560px;\">\r\n"
              + $"  <p style=\"margin:0 0 4px;color:#b91c1c;font-size:12px;text-transform:uppercase;letter-spacing:.04em;\">{(sacado ? "Ya no estás en el evento" : "Evento cancelado")}</p>\r\n"
              + $"  <h2 style=\"margin:0 0 10px;font-size:20px;text-decoration:line-through;\">{HtmlDeTexto(titulo)}</h2>\r\n"
              + $"  <p style=\"margin:0 0 6px;\">Era el <strong>{HtmlDeTexto(char.ToUpper(fecha[0]) + fecha[1..])}</strong> a las <strong>{cuando:HH:mm}</strong>.</p>\r\n"
              + $"  <p style=\"margin:0 0 6px;\">{HtmlDeTexto(quien)} {(sacado ? "te sacó del evento" : "lo canceló")}. Si lo agregaste a tu calendario, abrí el archivo cancelado.ics adjunto para sacarlo.</p>\r\n"
              + "  <p style=\"margin:18px 0 0;color:#9ca3af;font-size:12px;\">Lo mandó la Agenda de MelvaZa.</p>\r\n"
              + "</div>";
        }

        /// <summary>
        /// La nota con los otros destinatarios del mismo mail.
        /// </summary>
        private static string NotaTambienA(List<string> otros)
        {
            // The list of other recipients is HTML-encoded before being placed in the paragraph.
            return "<p style=\"margin:10px 0 0;color:#6b7280;font-size:12px;font-family:Segoe UI,Roboto,Helvetica,Arial,sans-serif;\">También se mandó a: "
                + WebUtility.HtmlEncode(string.Join(", ", otros))
                + ". Si responden, te llega a vos.</p>";
        }

        /// <summary>
        /// El mail al creador del evento con la lista de a quiénes se mandó.
        /// </summary>
        private static string CuerpoAvisoCreador(string titulo, DateTime cuando, List<string> destinatarios, bool prueba)
        {
            // Each recipient becomes one encoded list item. In a test, the text changes to "mandó
            // una prueba de".
            string lista = string.Concat(destinatarios.Select(d => "<li>" + HtmlDeTexto(d) + "</li>"));
            return
                "<div style=\"font-family:Segoe UI,Roboto,Helvetica,Arial,sans-serif;font-size:14px;color:#1f2937;max-width:560px;\">\r\n"
              + $"  <p style=\"margin:0 0 10px;\">Sabio {(prueba ? "mandó una prueba de" : "mandó")} tu evento <strong>{HtmlDeTexto(titulo)}</strong> ({cuando.ToString("dd/MM HH:mm", Ar)}) a:</p>\r\n"
              + $"  <ul style=\"margin:0 0 12px;padding-left:18px;\">{lista}</ul>\r\n"
              + "  <p style=\"margin:0;color:#6b7280;font-size:12px;\">Si alguien responde, la respuesta te llega a vos.</p>\r\n"
              + "</div>";
        }

        /// <summary>
        /// ¿El dominio resuelve a alguna dirección? Si el DNS tarda, se lo da por bueno.
        /// </summary>
        private static async Task<bool> DominioExisteAsync(string dominio)
        {
            // Cached answers are reused whether they were true or false, so a domain is only
            // resolved once while it stays in DominiosVistos.
            if (DominiosVistos.TryGetValue(dominio, out var conocido))
            {
                return conocido;
            }
            try
            {
                Task<IPAddress[]> consulta = Dns.GetHostAddressesAsync(dominio);
                // The lookup races a Task.Delay of MaxClientesContactoEnMemoria, 2000
                // milliseconds. If the delay wins, the domain is accepted and nothing is cached,
                // so a later call tries again.
                if (await Task.WhenAny(consulta, Task.Delay(MaxClientesContactoEnMemoria)) != consulta)
                {
                    return true;
                }
                IPAddress[] direcciones = await consulta;
                // A lookup that returns no addresses counts as a missing domain and is cached as
                // false.
                bool existe = direcciones.Length != 0;
                DominiosVistos[dominio] = existe;
                return existe;
            }
            catch (SocketException)
            {
                // SERVFAIL, NXDOMAIN o no hay resolución para el nombre.
                DominiosVistos[dominio] = false;
                // A SocketException is cached as false, so that domain is not looked up again.
                return false;
            }
        }
    }
}
