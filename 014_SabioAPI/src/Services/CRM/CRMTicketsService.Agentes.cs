/*
 * Handles who attends a CRM ticket, and the entry points that add or edit ticket messages. The
 * assignment methods take the tenant alias from the current user and open a context for it. They
 * change the agent on the Crm_Relaciones row, save, and notify the account's inbox through
 * AvisarBandejaCuenta. When the new agent is not the channel agent, they also fire the
 * "AgenteTomaTicket" templates. The message methods receive the alias as an argument instead, so
 * they do not depend on an HTTP request.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        /// <summary>Agente CRM del canal (la IA de WhatsApp): Settings:SabioIA:WhatsApp:AgenteIAId, 1111 si falta.</summary>
        private int ObtenerAgenteIAId()
            => int.TryParse(_configuration["Settings:SabioIA:WhatsApp:AgenteIAId"], out var id) && id > 0 ? id : 1111;

        /// <summary>
        /// Exposes the channel agent id used for WhatsApp. It is 1111 when the setting is missing,
        /// is not numeric, or is zero or negative.
        /// </summary>
        public int ObtenerAgenteCanalWhatsAppId() => ObtenerAgenteIAId();

        /// <summary>El agente toma el ticket, aunque lo atienda otro.</summary>
        public async Task AsignarAgenteAsync(int ticketNumero, int agenteNumero)
        {
            // Without an alias these methods throw, whereas the listing queries return empty
            // results.
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            using var db = _dbContextFactory.CreateDbContext(alias);
            var relacion = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticketNumero)
                           ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");
            // Reassigning the current agent saves nothing and sends no notice or templates, so
            // repeated calls have no further effect.
            if (relacion.Agente == agenteNumero)
                return;
            relacion.Agente = agenteNumero;
            await db.SaveChangesAsync();
            // The inbox notice goes out only after the new agent has been saved.
            AvisarBandejaCuenta(alias, relacion.Cuenta, ticketNumero);
            // Templates are skipped when EsAgenteCanal reports the new agent as the channel agent.
            if (!EsAgenteCanal(agenteNumero))
                await DispararPlantillasAsync(alias, "AgenteTomaTicket", ticketNumero, agenteNumero);
        }

        /// <summary>Pasa el ticket a otro agente; la nota queda como nota interna. Devuelve el nombre del agente destino.</summary>
        public async Task<string> DelegarTicketAsync(int ticketNumero, int agenteDestino, string? nota = null)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            using var db = _dbContextFactory.CreateDbContext(alias);
            // The destination agent is checked first, so an unknown agent throws before the ticket
            // is read or changed. Its name is what the method returns.
            var nombre = await db.Crm_Agentes.AsNoTracking().Where(a => a.Numero == agenteDestino)
                             .Select(a => a.Nombre).FirstOrDefaultAsync()
                         ?? throw new InvalidOperationException($"El agente {agenteDestino} no existe");
            var relacion = await db.Crm_Relaciones.FirstOrDefaultAsync(r => r.Numero == ticketNumero)
                           ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");
            // The acting agent is resolved before the reassignment, so the note below is
            // attributed to the caller and not to the destination agent.
            var agenteActor = await ResolverAgenteActualAsync(db);
            // Delegating to the current agent skips the save, notice and templates, but any note
            // is still recorded.
            if (relacion.Agente != agenteDestino)
            {
                relacion.Agente = agenteDestino;
                await db.SaveChangesAsync();
                AvisarBandejaCuenta(alias, relacion.Cuenta, ticketNumero);
                if (!EsAgenteCanal(agenteDestino))
                    await DispararPlantillasAsync(alias, "AgenteTomaTicket", ticketNumero, agenteDestino);
            }
            // A blank or whitespace-only note adds no message. Otherwise the trimmed note is sent
            // as internal (true) in the name of the acting agent, as a human agent.
            if (!string.IsNullOrWhiteSpace(nota))
                await EnviarMensajeInternoAsync(alias, ticketNumero, nota.Trim(), agenteActor, true, null, comoAgenteHumano: true);
            return nombre.Trim();
        }

        /// <summary>
        /// El agente toma el ticket si está libre (sin agente, del canal o de una IA).
        /// Devuelve null si lo tomó o ya era suyo; si lo atiende otro, el aviso.
        /// </summary>
        public async Task<string> ReclamarSiLibreAsync(int ticketNumero, int agenteNumero)
        {
            var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
            if (string.IsNullOrEmpty(alias))
                throw new InvalidOperationException("No se pudo obtener el alias del usuario");

            using var db = _dbContextFactory.CreateDbContext(alias);
            // FirstAsync throws when the ticket does not exist, without the "no encontrado"
            // message that the other methods use.
            var agenteActual = await db.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == ticketNumero)
                .Select(r => r.Agente).FirstAsync();
            // A non-null text means another agent holds the ticket. That text is returned and
            // nothing is changed.
            var bloqueo = await MensajeSiAtendidoPorOtroAsync(db, agenteActual, agenteNumero, alias);
            if (bloqueo is not null)
                return bloqueo;
            // Reached only when the ticket is free or already belongs to this agent. The null
            // return means the agent now has it.
            await AsegurarAtencionAsync(db, ticketNumero, agenteActual, agenteNumero, alias);
            return null;
        }

        /// <summary>Mensaje del cliente en el ticket, con su archivo si vino uno.</summary>
        public Task AgregarMensajeClienteAsync(string alias, int ticketNumero, string texto, int cuentaId,
            byte[]? mediaBytes = null, string? mediaExtension = null, string? tipomediaNombre = null,
            string? platformMessageId = null, string? replyToPlatformMessageId = null, string? idProveedor = null,
            DateTime? fechaHora = null, string? nombreArchivo = null)
            => RegistrarMensajeHistoricoAsync(alias, ticketNumero, texto, cuentaId, false, null, fechaHora,
                platformMessageId, replyToPlatformMessageId, idProveedor,
                mediaBytes is null ? null : new MediaPendienteCrm(mediaBytes, mediaExtension ?? "", tipomediaNombre ?? "", nombreArchivo),
                nombreArchivo);

        /// <summary>
        /// Pure pass-through to EnviarArchivoAsync. The argument order differs from this signature:
        /// texto follows fileName, and aliasForzado comes before replyToPlatformMessageId.
        /// </summary>
        public Task<CrmEnvioMensajeResultado> EnviarMensajeAgenteConMediaAsync(int ticketNumero, string texto, int agenteNumero,
            byte[] mediaBytes, string fileName, string tipomediaNombre, bool notaInterna = false,
            string? replyToPlatformMessageId = null, string? aliasForzado = null)
            => EnviarArchivoAsync(ticketNumero, agenteNumero, mediaBytes, fileName, texto, tipomediaNombre,
                notaInterna, aliasForzado, replyToPlatformMessageId);

        /// <summary>Un mensaje editado en WhatsApp: cambia el texto del detalle y guarda la edición en el sidecar.</summary>
        public async Task EditarMensajeAsync(string alias, int detalleNumero, string texto, string textoAnterior, DateTime? editadoEn)
        {
            // Uses the alias it is given and not the HTTP user, so it also works when there is no
            // request.
            using var db = _dbContextFactory.CreateDbContext(alias);
            var detalle = await db.Crm_Det_Mov_Relaciones.FirstOrDefaultAsync(d => d.Numero == detalleNumero);
            // An unknown detail number is ignored without error.
            if (detalle is null)
                return;
            // The text is split into the part that can be stored in the Firebird column and an
            // optional UTF-8 form for the sidecar. When no UTF-8 form is returned, the sidecar
            // gets the original text.
            var (textoFb, textoUtf8) = FirebirdIso88591Text.SepararSidecar(texto);
            detalle.Texto = textoFb;
            await db.SaveChangesAsync();
            // The sidecar is written only after the database save has succeeded.
            await _mediaStorage.GuardarEdicionWhatsAppAsync(alias, detalleNumero, textoUtf8 ?? texto, textoAnterior, editadoEn);
            // The ticket is found through the detail's movement. If the movement is missing, 0 is
            // passed to AvisarTicket.
            var ticket = await db.Crm_Mov_Relaciones.AsNoTracking().Where(m => m.Numero == detalle.Movrelacion)
                .Select(m => m.Relacion).FirstOrDefaultAsync();
            AvisarTicket(alias, ticket);
        }
    }
}
