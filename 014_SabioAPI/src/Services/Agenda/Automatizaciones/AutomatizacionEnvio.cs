/*
 * Sends what an automation produces and tells users how it went. EnviarAsync mails the assembled
 * HTML to the addresses in Para from the account of whoever works the automation (Corredor), and
 * can also send a WhatsApp copy. EnviarJuntasAsync merges several assembled pieces into a single
 * EnviarAsync call, and EnviarADestinatarioAsync sends one recipient's copy. Every Avisar* method
 * goes through AvisarUsuarioAsync, which sends web push to the user's subscriptions and mails the
 * address stored in Usuarios. Failures come back as message strings, and null means the message
 * went out.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Services.WhatsApp;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>
    /// El envío de las automatizaciones: el mail armado a los de Para (desde la cuenta de quien la
    /// trabaja), la copia por WhatsApp a su celular, y los avisos a los usuarios (push y mail).
    /// </summary>
    public sealed class AutomatizacionEnvio : IAutomatizacionEnvio
    {
        private readonly IAgendaMailer _mailer;
        private readonly ISelrovikWhatsAppAvisos _whatsApp;
        private readonly ICrmWebPushService _webPush;
        /// <summary>
        /// Each call opens a context with the company alias, so a user's email is always read from
        /// that company's own Usuarios table.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IConfiguration _configuration;

        public AutomatizacionEnvio(IAgendaMailer mailer, ISelrovikWhatsAppAvisos whatsApp, ICrmWebPushService webPush,
            ISabioDbContextFactory dbFactory, IConfiguration configuration)
        {
            _mailer = mailer; _whatsApp = whatsApp; _webPush = webPush; _dbFactory = dbFactory; _configuration = configuration;
        }

        /// <summary>Quien la trabaja: el responsable o, si no hay, quien la creó.</summary>
        private static int Corredor(AutomatizacionConfigDTO config)
            => config.Responsable > 0 ? config.Responsable : config.CreadoPor;

        public Task<string> AvisoConfiguracionAsync(string alias) => _mailer.AvisoConfiguracionAsync(alias);

        public async Task<AutomatizacionEnvioResultado> EnviarAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionArmado armado, bool prueba, CancellationToken ct)
        {
            // Only the Validos list built from Para is used as mail recipients.
            List<string> mails = CuboEnvioAgenda.Destinatarios(config.Para).Validos;
            // With no address and no WhatsApp copy there is no channel at all, so this returns
            // early with the reason and an empty recipient list.
            if (mails.Count == 0 && !config.PorWhatsApp)
                return new AutomatizacionEnvioResultado("No hay a quién mandarlo: cargá al menos un mail en Para.", []);
            // Test sends get a "Prueba · " prefix. The subject falls back from the assembled
            // subject to the automation's name, and then to empty.
            string asunto = (prueba ? "Prueba · " : string.Empty) + (armado.Asunto ?? config.Nombre ?? string.Empty);
            string? motivo = null;
            if (mails.Count > 0)
                motivo = (await _mailer.EnviarDeAsync(alias, Corredor(config), mails, null, asunto, armado.Html ?? string.Empty, armado.Adjuntos, ct)).Error;
            string? fallaWhatsApp = null;
            if (config.PorWhatsApp)
                fallaWhatsApp = await _whatsApp.AvisarAsync(alias, Corredor(config), MailToolComun.HtmlATexto(armado.Html), armado.Adjuntos, 0, ct, asunto);
            bool porWhatsApp = config.PorWhatsApp && fallaWhatsApp == null;
            // Sin mails, lo que no salió por WhatsApp es el motivo del envío.
            if (mails.Count == 0 && !porWhatsApp) motivo = fallaWhatsApp;
            // Recipients are reported only when the mail succeeded, and the WhatsApp failure is
            // reported only when WhatsApp did not go out. For example, a failed mail plus a
            // successful WhatsApp gives (error, [], true, null).
            return new AutomatizacionEnvioResultado(motivo, motivo == null ? mails : [], porWhatsApp, porWhatsApp ? null : fallaWhatsApp);
        }

        public Task<AutomatizacionEnvioResultado> EnviarJuntasAsync(string alias,
            IReadOnlyList<(AutomatizacionConfigDTO, AutomatizacionArmado, string)> partes, CancellationToken ct)
        {
            // Salen en un solo mail a los destinatarios de la primera (las juntas comparten Para): cada una con su título.
            AutomatizacionConfigDTO config = AutomatizacionJson.Leer<AutomatizacionConfigDTO>(AutomatizacionJson.Escribir(partes[0].Item1));
            // The combined send uses WhatsApp if any piece asked for it.
            config.PorWhatsApp = partes.Any(p => p.Item1.PorWhatsApp);
            // Each piece contributes its subject, or its name when the subject is null, joined
            // with " · ". Three 60-character subjects join to 186 characters and are cut to 150.
            string asunto = string.Join(" · ", partes.Select(p => p.Item2.Asunto ?? p.Item1.Nombre));
            var juntas = new AutomatizacionArmado
            {
                Asunto = asunto.Length > 150 ? asunto[..150] : asunto,
                Html = string.Concat(partes.Select(p => "<h2>" + WebUtility.HtmlEncode(p.Item2.Asunto ?? p.Item1.Nombre) + "</h2>" + p.Item2.Html)),
                Adjuntos = [.. partes.SelectMany(p => p.Item2.Adjuntos)]
            };
            // A combined send is never marked as a test.
            return EnviarAsync(alias, config, juntas, false, ct);
        }

        /// <summary>
        /// The tag carries the automation code, so each automation's problem and completion notices
        /// share one tag; confirmations use a single fixed tag.
        /// </summary>
        public Task AvisarProblemaAsync(string alias, string codigo, int creadoPor, string titulo, string texto, CancellationToken ct)
            => AvisarUsuarioAsync(alias, creadoPor, "Automatización con problemas · " + titulo, texto, null, "automatizacion-" + codigo, ct);

        public Task AvisarParaConfirmarAsync(string alias, int usuario, string titulo, string resumen, string link, CancellationToken ct)
            => AvisarUsuarioAsync(alias, usuario, "Para confirmar · " + titulo, resumen, link, "automatizacion-confirmar", ct);

        public Task AvisarTerminoAsync(string alias, string codigo, int usuario, string titulo, string texto, CancellationToken ct)
            => AvisarUsuarioAsync(alias, usuario, "Terminó · " + titulo, texto, null, "automatizacion-" + codigo, ct);

        public async Task<string> EnviarADestinatarioAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionArmado armado,
            AutomatizacionDestinatario destinatario, string prueba, CancellationToken ct)
        {
            // En la prueba el mail de ese destinatario le llega a quien prueba.
            IReadOnlyList<string> para = prueba != null ? [prueba] : destinatario.Mails;
            // With no address, nothing is sent and the returned message names the recipient.
            if (para.Count == 0) return $"{destinatario.Nombre} no tiene mail.";
            string asunto = (prueba != null ? "Prueba · " : string.Empty) + (armado.Asunto ?? config.Nombre ?? string.Empty);
            AgendaEnvio envio = await _mailer.EnviarDeAsync(alias, Corredor(config), para, null, asunto, armado.Html ?? string.Empty, armado.Adjuntos, ct);
            // Null means the mail went out.
            return envio.Error;
        }

        public Task AvisarTandaAsync(string alias, AutomatizacionConfigDTO config, string titulo, AutomatizacionTandaDTO tanda,
            IReadOnlyList<AutomatizacionDestinatarioDTO> afuera, CancellationToken ct)
        {
            // Builds a plain-text summary. Zero counters are left out, and each excluded recipient
            // gets its own line with its reason. For example, Enviados 8, Total 10 and SinMail 2
            // give "Salieron 8 de 10. Sin mail: 2."
            string texto = $"Salieron {tanda.Enviados} de {tanda.Total}."
                + (tanda.SinNovedades > 0 ? $" Sin novedades: {tanda.SinNovedades}." : string.Empty)
                + (tanda.SinMail > 0 ? $" Sin mail: {tanda.SinMail}." : string.Empty)
                + (tanda.Fallidos > 0 ? $" Fallaron: {tanda.Fallidos}." : string.Empty)
                + string.Concat(afuera.Select(a => $"\n{a.Nombre}: {a.Motivo}"));
            // The summary goes to whoever works the automation: the responsible user, or else the
            // creator.
            return AvisarUsuarioAsync(alias, Corredor(config), "Tanda terminada · " + titulo, texto, null, "automatizacion-tanda", ct);
        }

        public async Task<AutomatizacionAvisoEvento> AvisarEventoAsync(string alias, string codigo, AutomatizacionConfigDTO config, AutomatizacionArmado armado,
            IReadOnlyList<int> usuarios, IReadOnlyList<string> mails, CancellationToken ct)
        {
            int avisados = 0;
            // Each user gets the full HTML as the mail body and the flattened text for push. A
            // user counts as notified if either channel reached them.
            foreach (int usuario in usuarios)
            {
                if (await AvisarUsuarioAsync(alias, usuario, armado.Asunto ?? config.Nombre, MailToolComun.HtmlATexto(armado.Html), null, "automatizacion-" + codigo, ct, armado.Html)) avisados++;
            }
            string? falla = null;
            if (mails.Count > 0)
                falla = (await _mailer.EnviarDeAsync(alias, Corredor(config), mails, null, armado.Asunto ?? config.Nombre, armado.Html ?? string.Empty, armado.Adjuntos, ct)).Error;
            // The summary names the addresses only when that mail went out.
            string resumen = $"Se avisó a {avisados} usuario(s)" + (mails.Count > 0 && falla == null ? $" y a {string.Join(", ", mails)}." : ".");
            // An error is returned only when nobody was reached: no user was notified, and either
            // there were no addresses or the mail failed. Then the error is the mail error or "No
            // hubo a quién avisar." For example, 0 users notified and 2 addresses mailed
            // successfully gives a null error.
            return new AutomatizacionAvisoEvento(avisados == 0 && (mails.Count == 0 || falla != null) ? falla ?? "No hubo a quién avisar." : null, resumen);
        }

        /// <summary>Aviso a un usuario: push a sus suscripciones y mail a su dirección. True si le llegó por algún lado.</summary>
        private async Task<bool> AvisarUsuarioAsync(string alias, int usuario, string titulo, string texto, string? link, string tag, CancellationToken ct, string? html = null)
        {
            // The portal URL is trimmed of spaces and trailing slashes. Without a link, push opens
            // portal + "/agenda", or an empty URL when the setting is missing.
            string? portal = _configuration["Settings:Agenda:UrlPortal"]?.Trim().TrimEnd('/');
            string url = link ?? (string.IsNullOrEmpty(portal) ? string.Empty : portal + "/agenda");
            bool llego = false;
            // Push counts as reached once the user has subscriptions and the notify call returns.
            if (_webPush.TieneSuscripciones(alias, usuario))
            {
                await _webPush.NotificarUsuarioAsync(alias, usuario, titulo, texto, url, tag, ct);
                llego = true;
            }
            // The company context is opened here only to read the user's email.
            await using var db = _dbFactory.CreateDbContext(alias);
            string? mail = await db.Usuarios.AsNoTracking().Where(u => u.Numero == usuario).Select(u => u.Email).FirstOrDefaultAsync(ct);
            if (!string.IsNullOrWhiteSpace(mail))
            {
                // A given html is used unchanged. Otherwise the text is HTML-encoded, newlines
                // become <br>, and an "Abrir" link is appended when a link was passed.
                string cuerpo = html ?? "<p>" + WebUtility.HtmlEncode(texto).Replace("\n", "<br>") + "</p>"
                    + (string.IsNullOrEmpty(link) ? string.Empty : $"<p><a href='{WebUtility.HtmlEncode(link)}'>Abrir</a></p>");
                // The mail is sent as the company with no attachments. A failure is only logged as
                // a warning and never throws, so push alone can still make the result true.
                string? error = await _mailer.EnviarComoEmpresaAsync(alias, mail.Trim(), null, titulo, cuerpo, [], ct);
                if (error == null) llego = true;
                else Comunes.MyLogger.logger.Warning("Agenda · no salió el aviso «{Titulo}» al usuario {Usuario} (empresa {Alias}): {Motivo}", titulo, usuario, alias, error);
            }
            return llego;
        }
    }
}
