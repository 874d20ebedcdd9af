using System.IO;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        /// <summary>
        /// Guarda en el mensaje la transcripción del audio recibido por WhatsApp y,
        /// si el texto que había guardado al recibir el audio era solo un placeholder,
        /// lo reemplaza por la transcripción.
        /// </summary>
        public async Task GuardarTranscripcionMensajeAsync(int detalleNumero, string transcripcion, string? alias = null)
        {
            // A non-positive message number or a blank transcription is ignored silently, with no
            // exception.
            if (detalleNumero <= 0 || string.IsNullOrWhiteSpace(transcripcion))
                return;

            // An explicit alias wins; only when none is given is it taken from the logged-in user.
            // With neither one there is no database to open, so nothing is done.
            alias ??= _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                return;

            // La transcripción completa se guarda en disco. Solo mientras el texto en el CRM
            // siga siendo un placeholder se lo reemplaza por ella: si ya era un mensaje de
            // verdad, lo dejamos como estaba.
            var transcripcionLimpia = transcripcion.Trim();
            // The trimmed text goes to disk as is; only the copy written to the ticket is passed
            // through FirebirdIso88591Text.Sanear, so the stored transcription keeps the
            // characters the database column cannot hold.
            var textoADejar = FirebirdIso88591Text.Sanear(transcripcionLimpia);

            // The disk copy is written before the database is touched, so it is kept even when the
            // message row is missing or its text is no longer a placeholder.
            await _mediaStorage.GuardarTranscripcionAsync(alias, detalleNumero, transcripcionLimpia);

            using var db = _dbContextFactory.CreateDbContext(alias);

            // The transaction is opened inside the execution strategy so that, if the strategy
            // retries, the read, the check and the write all run again together instead of reusing
            // a transaction that already failed.
            var estrategia = db.Database.CreateExecutionStrategy();

            await estrategia.ExecuteAsync(async () =>
            {
                await using var tx = await db.Database.BeginTransactionAsync();

                var detalle = await db.Crm_Det_Mov_Relaciones
                    .FirstOrDefaultAsync(d => d.Numero == detalleNumero);

                if (detalle == null)
                {
                    await tx.RollbackAsync();
                    return;
                }

                // Si el texto no es un placeholder de audio, la transacción se cierra sin escribir.
                if (EsPlaceholderAudio(detalle.Texto))
                {
                    detalle.Texto = textoADejar;
                    await db.SaveChangesAsync();
                }
                await tx.CommitAsync();
            });
        }

        /// <summary>
        /// Agrega al ticket el mensaje de un agente humano.
        /// Versión para la API web: el alias se toma del usuario logueado.
        /// </summary>
        public async Task<CrmEnvioMensajeResultado> EnviarMensajeAgenteAsync(int ticketNumero, string texto, int agenteNumero, bool notaInterna = false, string? replyToPlatformMessageId = null)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            return await EnviarMensajeInternoAsync(alias, ticketNumero, texto, agenteNumero, notaInterna, replyToPlatformMessageId, comoAgenteHumano: true);
        }

        /// <summary>
        /// Agrega al ticket un mensaje automático a nombre del agente del canal de WhatsApp
        /// y devuelve si se pudo entregar.
        /// </summary>
        public async Task<bool> EnviarMensajeAutomaticoAsync(string? alias, int ticketNumero, string texto, bool notaInterna = false)
        {
            if (string.IsNullOrWhiteSpace(alias))
                throw new InvalidOperationException("Falta el alias para enviar el mensaje automático");

            var enviado = await EnviarMensajeInternoAsync(alias, ticketNumero, texto, ObtenerAgenteCanalWhatsAppId(), notaInterna, null, comoAgenteHumano: false);
            return enviado.Entregado;
        }

        /// <summary>
        /// Le manda el mensaje al contacto: primero por el mail del contacto si lo tiene,
        /// si no por el canal de respuesta que corresponda (mail o WhatsApp).
        /// </summary>
        private async Task<CrmEnvioMensajeResultado> MandarAlContactoAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            int ticketNumero,
            int cuentaId,
            int agenteNumero,
            string? agenteNombre,
            string texto,
            int nextDet,
            string? textoUtf8,
            string? preferencia,
            string? replyToPlatformMessageId,
            bool comoAgenteHumano,
            bool firmar = false)
        {
            // A non-null result means the reply was already handled by mail and that result is
            // returned as is; only a null one falls through to the channel choice.
            var contestarPorMail = await EnviarMensajeMailAsync(db, alias, ticketNumero, cuentaId, agenteNumero, comoAgenteHumano, texto);
            if (contestarPorMail.HasValue)
                return contestarPorMail.Value;

            var (canalResp, destinoResp, conversacion, telefono, _) =
                await CanalDeRespuestaAsync(db, alias, cuentaId, preferencia);

            if (canalResp == CanalMail)
                return await EscribirPorMailAsync(db, alias, ticketNumero, destinoResp!, agenteNumero, texto, comoAgenteHumano);

            try
            {
                // Se toma la conexión vigente en el momento del envío (no la de cuando se
                // resolvió el servicio): así un ajuste en el panel se aplica sin reiniciar.
                var zernio = _serviceProvider.GetService<IZernioApiClient>()?.ParaAlias(alias);

                if (zernio == null || !zernio.Habilitado)
                    return CrmEnvioMensajeResultado.NoEntregado("El canal de WhatsApp está apagado.");

                // Human agents, or callers that pass firmar, get the agent's name as a prefix,
                // formatted for the ticket's channel; automatic messages go out as the bare
                // trimmed text.
                var textoAEnviar = comoAgenteHumano || firmar
                    ? ArmarMensajeConPrefijo(agenteNombre, texto, await CanalDelTicketAsync(db, ticketNumero))
                    : texto.Trim();

                var destino = (accountId: conversacion, telefono: telefono);

                if (destino.accountId == null && destino.telefono == null)
                {
                    return CrmEnvioMensajeResultado.NoEntregado(
                        "La cuenta no tiene un celular ni un mail para escribirle. Cargáselo en la ficha, o abrí el ticket con «Escribirle por WhatsApp» y el número.");
                }

                // The last argument is the plain text without the name prefix, or null when the
                // text is blank, so the WhatsApp client gets both the signed text and the raw one.
                var resultadoWa = await zernio.EnviarTextoAsync(
                    destino.accountId,
                    destino.telefono,
                    textoAEnviar,
                    replyToPlatformMessageId,
                    string.IsNullOrWhiteSpace(texto) ? null : texto.Trim());

                if (!resultadoWa.Ok)
                {
                    MyLogger.logger.Error(
                        "CRM: el mensaje del ticket #{Ticket} se guardó pero WhatsApp lo rechazó: {Error}",
                        ticketNumero,
                        resultadoWa.Error);

                    return CrmEnvioMensajeResultado.NoEntregado(resultadoWa.Error);
                }

                // La referencia del mensaje recién mandado y su cita se guardan en disco.
                if (nextDet > 0 && !string.IsNullOrWhiteSpace(resultadoWa.MessageId))
                {
                    _mediaStorage.RegistrarIdsMensaje(alias, nextDet, [resultadoWa.MessageId]);
                    await _mediaStorage.GuardarCitaWhatsAppAsync(alias, nextDet, resultadoWa.MessageId, replyToPlatformMessageId, textoUtf8);
                }

                return CrmEnvioMensajeResultado.Ok;
            }
            catch (Exception ex)
            {
                // Lo que se escribió ya quedó guardado: solo no se pudo mandar por WhatsApp.
                MyLogger.logger.Error(ex, "CRM: el mensaje del ticket #{Ticket} se guardó pero no se pudo enviar por WhatsApp", ticketNumero);
                return CrmEnvioMensajeResultado.NoEntregado("No se pudo conectar con WhatsApp.");
            }
        }

        /// <summary>
        /// Le escribe al contacto por mail con el canal de mail del CRM, firmado con el nombre
        /// del agente si es humano. Si el envío no sale, lo que se escribió queda guardado y se avisa.
        /// </summary>
        private async Task<CrmEnvioMensajeResultado> EscribirPorMailAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            int ticketNumero,
            string para,
            int agenteNumero,
            string texto,
            bool comoAgenteHumano)
        {
            var canalMail = _serviceProvider.GetService<ICrmMailCanal>();
            if (canalMail == null)
                return CrmEnvioMensajeResultado.NoEntregado("El canal de mail del CRM no está disponible.");

            var firma = comoAgenteHumano
                ? await db.Crm_Agentes.AsNoTracking()
                    .Where(a => a.Numero == agenteNumero)
                    .Select(a => a.Nombre)
                    .FirstOrDefaultAsync()
                : null;

            var tituloTicket = await db.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Numero == ticketNumero)
                .Select(r => r.Titulo)
                .FirstOrDefaultAsync();

            var asunto = AsuntoDelTicket(tituloTicket);

            var (ok, mailError) = await canalMail.EscribirAsync(alias, ticketNumero, para, texto.Trim(), firma?.Trim(), asunto);
            if (ok)
                return CrmEnvioMensajeResultado.Ok;

            MyLogger.logger.Warning(
                "CRM: el mensaje del ticket #{Ticket} se guardó pero el mail a {Para} no salió: {Error}",
                ticketNumero,
                para,
                mailError);

            return CrmEnvioMensajeResultado.NoEntregado(mailError);
        }

        /// <summary>
        /// Asunto del mail para el ticket. A los títulos que arrancan con «Mail:» se les saca
        /// ese prefijo. Los títulos que son una clave de canal seguida de « - » no sirven como
        /// asunto: en ese caso se devuelve <c>null</c>. Los largos se recortan a 120 caracteres.
        /// </summary>
        private static string? AsuntoDelTicket(string? titulo)
        {
            var t = (titulo ?? string.Empty).Trim();

            if (t.StartsWith("Mail:", StringComparison.OrdinalIgnoreCase))
            {
                t = t["Mail:".Length..].Trim();
            }

            // The && binds tighter than ||: the result is null when the title is empty, or when it
            // contains " - " and its first word is a channel key.
            if (t.Length == 0 || t.Contains(" - ") && CrmCanalClave.Desde(t.Split(' ')[0]) != null)
                return null;

            // For example, a 150-character title becomes its first 120 characters, with trailing
            // spaces removed, followed by "…".
            return t.Length <= 120 ? t : t[..120].TrimEnd() + "…";
        }

        private async Task<(string? AccountId, string? Telefono)> ResolverDestinoWhatsAppAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            int cuentaId)
        {
            // Si la conversación fue por la bandeja de WhatsApp, respondemos a esa misma conversación;
            // si no, al teléfono de la cuenta
            var bandejaWhatsAppService = _serviceProvider.GetService<IBandejaWhatsAppService>();
            var conversacion = bandejaWhatsAppService?.ObtenerConversacionDeCuenta(alias, cuentaId);

            var telefono = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Numint == cuentaId)
                .Select(c => c.Movil ?? c.Telefo)
                .FirstOrDefaultAsync();

            return (string.IsNullOrWhiteSpace(conversacion) ? null : conversacion,
                string.IsNullOrWhiteSpace(telefono) ? null : telefono);
        }

        /// <summary>
        /// Resuelve a dónde le contesta el agente: por mail si no hay conversación de WhatsApp
        /// y se prefiere el mail o no hay celular; si no, por WhatsApp. Devuelve el canal elegido,
        /// el destino, la conversación, el celular y el mail.
        /// </summary>
        private async Task<(string?, string?, string?, string?, string?)> CanalDeRespuestaAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            int cuentaId,
            string? preferencia)
        {
            var (conversacion, telefono) = await ResolverDestinoWhatsAppAsync(db, alias, cuentaId);

            var email = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Numint == cuentaId)
                .Select(c => c.Mail)
                .FirstOrDefaultAsync();

            email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();

            var preferirMail = string.Equals(preferencia, CanalMail, StringComparison.OrdinalIgnoreCase);

            // Mail is chosen only when there is an address and no open WhatsApp conversation, and
            // either mail is preferred or there is no phone. An open conversation always wins over
            // mail.
            if (email != null && conversacion == null && (preferirMail || telefono == null))
                return (CanalMail, email, conversacion, telefono, email);

            // In the WhatsApp case the destination is the phone, which can be null when only a
            // conversation exists; the caller uses the conversation and phone items instead.
            if (conversacion != null || telefono != null)
                return (CanalWhatsApp, telefono, conversacion, telefono, email);

            // When nothing can be reached, the channel is null but the mail is still returned.
            return (null, null, null, null, email);
        }

        private static string? NombreDeArchivo(string? nombre)
            => string.IsNullOrWhiteSpace(nombre) ? null : Recortar(SanitizarTextoFirebird(nombre.Trim()), 200);

        private async Task<string> ConstruirMensajeConPrefijoAsync(
            SabioDbContext.SabioDbContext db,
            int agenteNumero,
            string texto,
            string? canal)
        {
            var nombreAgente = await db.Crm_Agentes
                .AsNoTracking()
                .Where(a => a.Numero == agenteNumero)
                .Select(a => a.Nombre)
                .FirstOrDefaultAsync();

            return ArmarMensajeConPrefijo(nombreAgente, texto, canal);
        }

        private static string QueEsElDocumento(string nombreArchivo)
        {
            var nombre = Path.GetFileNameWithoutExtension(nombreArchivo).Trim();

            // The matched prefix is swapped for a Spanish article phrase and the rest of the name
            // is kept, so "Factura 0012.pdf" becomes "la factura 0012".
            return nombre.StartsWith("Factura", StringComparison.OrdinalIgnoreCase)
                ? "la factura" + nombre["Factura".Length..]
                : nombre.StartsWith("Presupuesto", StringComparison.OrdinalIgnoreCase)
                    ? "el presupuesto" + nombre["Presupuesto".Length..]
                    : nombre.StartsWith("Recibo", StringComparison.OrdinalIgnoreCase)
                        ? "el recibo" + nombre["Recibo".Length..]
                        : "el documento " + nombre;
        }

        private async Task<QuataTia.DTOs.CRM.CrmAperturaTicketDTO?> AperturaDeTicketAsync(
            SabioDbContext.SabioDbContext db, string alias, int ticketNumero)
        {
            if (string.IsNullOrEmpty(alias))
                return null;

            // El primer detalle del ticket: con su número se busca la apertura guardada en disco.
            var cuentaNumero = await db.Crm_Mov_Relaciones
                .AsNoTracking()
                .Where(m => m.Relacion == ticketNumero)
                .Join(db.Crm_Det_Mov_Relaciones.AsNoTracking(),
                      m => m.Numero, d => d.Movrelacion, (m, d) => d.Numero)
                .OrderBy(n => n)
                .Select(n => (int?)n)
                .FirstOrDefaultAsync();

            // When the ticket has no details, or no opening record is stored for that number, the
            // result is null.
            return cuentaNumero is int cuenta
                ? _mediaStorage.LeerAperturas(alias, [cuenta]).GetValueOrDefault(cuenta)
                : null;
        }

        /// <summary>
        /// Lo que se le manda al cliente por mensaje: el nombre del agente y su texto.
        /// Salvo en los canales sin negrita, el nombre va en negrita de WhatsApp (con asteriscos).
        /// </summary>
        private static string ArmarMensajeConPrefijo(string? nombreAgente, string texto, string? canal)
        {
            // A missing or blank agent name is signed as "Agente".
            var nombre = string.IsNullOrWhiteSpace(nombreAgente) ? "Agente" : nombreAgente.Trim();

            var prefijo = CrmCanalClave.SinNegrita(canal) ? nombre + ":" : $"*{nombre}*:";

            // With a blank text only the prefix is sent, for example "*Ana*:"; otherwise the
            // prefix and the text go on separate lines.
            return string.IsNullOrWhiteSpace(texto) ? prefijo : $"{prefijo}\n{texto.Trim()}";
        }
    }
}
