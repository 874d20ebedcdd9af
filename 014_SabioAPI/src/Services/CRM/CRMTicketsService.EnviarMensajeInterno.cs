/*
 * Records an agent's message on a CRM ticket and then routes it by channel. It loads the ticket
 * with its state name and the sending agent's name. For human agents it then checks for closure
 * and secures attention, and it inserts a movement row plus a text detail row in one retryable
 * transaction under a per-alias numbering lock. After commit it stores the quote sidecar under the
 * new detail number and wakes the outbox. Internal notes end there, "ibisgo" tickets go through
 * the Ibis account service, and all others go to MandarAlContactoAsync.
 */
using System.Linq.Expressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.Ibis;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

public partial class CRMTicketsService : ICRMTicketsService
{

    public async Task<CrmEnvioMensajeResultado> EnviarMensajeInternoAsync(
        string @alias, int ticketNumero, string texto,
        int agenteNumero, bool notaInterna, string? replyToPlatformMessageId = null,
        bool firmar = false, bool comoAgenteHumano = true)
    {
        using var db = _dbContextFactory.CreateDbContext(@alias);

        // The left join keeps a ticket whose state has no Crm_Estados row, leaving EstadoNombre
        // null. AgenteNombre is null when agenteNumero matches no agent, and a missing ticket
        // throws.
        var relacion = await (
            from r in db.Crm_Relaciones.AsNoTracking()
            where r.Numero == ticketNumero
            join e in db.Crm_Estados.AsNoTracking() on r.Estado equals e.Numero into ej
            from e in ej.DefaultIfEmpty()
            select new
            {
                r.Estado, r.Cuenta, r.Agente, r.Canal, r.Titulo,
                EstadoNombre = e != null ? e.Nombre : null,
                AgenteNombre = (from a in db.Crm_Agentes
                                where a.Numero == agenteNumero
                                select a.Nombre).FirstOrDefault()
            })
            .FirstOrDefaultAsync() ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");

        CrmAperturaTicketDTO? apertura = await AperturaDeTicketAsync(db, alias, ticketNumero);

        // Only human senders are blocked on closed tickets, so automated callers can still write
        // to them; attention is secured only for messages the customer will see.
        if (comoAgenteHumano)
        {
            if (CrmServicioConfig.EsCierre(alias, relacion.Estado, relacion.EstadoNombre))
                throw new InvalidOperationException("Este ticket está cerrado. No se puede escribir.");

            if (!notaInterna)
                await AsegurarAtencionAsync(db, ticketNumero, relacion.Agente, agenteNumero, alias);
        }

        // When the helper returns null, the text is kept exactly as received.
        texto = TextoSinCitaCosmetica(texto, replyToPlatformMessageId) ?? texto;

        (string textoFb, string? quotedFb) = FirebirdIso88591Text.SepararSidecar(texto);

        (int contactoCuenta, int contactoNumero) contactoInfo =
            await ResolverContactoAsync(db, relacion.Cuenta);

        // Declared outside the retried lambda so the number from the committed attempt is still
        // readable after ExecuteAsync returns.
        int nextDet = 0;

        // La numeración se serializa por alias; la estrategia de ejecución envuelve la
        // transacción entera para poder reintentar ante errores transitorios.
        var strategy = db.Database.CreateExecutionStrategy();
        // The lock is taken outside the execution strategy, so it stays held across every retry of
        // the transaction.
        using (await CrmNumeracionCandado.TomarAsync(alias))
        await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync();

            // Movement and detail numbers are MAX+1 read inside the transaction, under the per-alias
            // lock, as RegistrarMensajeHistoricoAsync numbers them.
            int nextMov = (await db.Crm_Mov_Relaciones.MaxAsync(m => (int?)m.Numero) ?? 0) + 1;
            db.Crm_Mov_Relaciones.Add(new Crm_Mov_RelacionesModel
            {
                Numero = nextMov,
                Relacion = ticketNumero,
                Fechahora = DateTime.Now,
                Estado = relacion.Estado,
                Cuenta = contactoInfo.contactoCuenta,
                Contacto = contactoInfo.contactoNumero,
                Agente = agenteNumero,
                Origen = nextMov,
                Interno = (short)(notaInterna ? 1 : 0)
            });
            // The movement row is saved before the detail row that points at it through
            // Movrelacion is added.
            await db.SaveChangesAsync();
            nextDet = (await db.Crm_Det_Mov_Relaciones.MaxAsync(d => (int?)d.Numero) ?? 0) + 1;
            db.Crm_Det_Mov_Relaciones.Add(new Crm_Det_Mov_RelacionesModel
            {
                Numero = nextDet,
                Movrelacion = nextMov,
                Tipomedia = 1, // texto
                Texto = textoFb
            });

            await db.SaveChangesAsync();
            await tx.CommitAsync();
        });

        // The quote is stored only after commit, keyed by the detail number; if the highest detail
        // was 41, the quote is saved under 42.
        if (nextDet > 0)
            await _mediaStorage.GuardarCitaWhatsAppAsync(alias, nextDet,
                null, replyToPlatformMessageId,
                quotedFb);

        // Despertar al outbox YA.
        AvisarTicket(alias, ticketNumero);

        // Internal notes still wake the outbox above, but they skip the survey discard and every
        // delivery path below.
        if (notaInterna)
        {
            // Nota interna: nunca entra al outbox ni avisa al cliente.
            return CrmEnvioMensajeResultado.Ok;
        }

        if (comoAgenteHumano)
            _serviceProvider.GetService<ICrmCierre>()?.DescartarEncuesta(alias, ticketNumero);

        if (relacion.Canal == "ibisgo")
        {
            // Automated, unsigned messages on this channel are only recorded, never mailed.
            if (!comoAgenteHumano && !firmar)
                return CrmEnvioMensajeResultado.Ok;

            string? firmanteIbis = await db.Crm_Agentes.AsNoTracking()
                .Where(a => a.Numero == agenteNumero)
                .Select(a => a.Nombre).FirstOrDefaultAsync();
            var cuentasIbis = _serviceProvider.GetService<IbisCuentasService>();
            var ibisMail = cuentasIbis == null
                ? null
                : await cuentasIbis.EscribirEnElAltaAsync(alias, ticketNumero, texto, firmanteIbis);
            // A null result, which also happens when the Ibis service is not registered, falls
            // through to the background notification. Item1 false is reported as NoEntregado with
            // the Item2 error.
            if (ibisMail is { } resultadoIbis)
            {
                if (resultadoIbis.Item1)
                    return CrmEnvioMensajeResultado.Ok;
                MyLogger.logger.Warning("CRM: el mensaje del alta de Ibis #{Ticket} se guardó pero el mail no salió: {Error}",
                    ticketNumero, resultadoIbis.Item2);
                return CrmEnvioMensajeResultado.NoEntregado(resultadoIbis.Item2);
            }
            IbisCuentasService.AvisarRespuestaEnSegundoPlano(
                _serviceProvider.GetRequiredService<IServiceScopeFactory>(), alias, ticketNumero);
            return CrmEnvioMensajeResultado.Ok;
        }

        // It passes the unsplit text together with the quote sidecar and the ticket opening's
        // preference, if there is one.
        return await MandarAlContactoAsync(db, alias, ticketNumero, relacion.Cuenta,
            agenteNumero, relacion.AgenteNombre, texto, nextDet, quotedFb, apertura?.Preferencia,
            replyToPlatformMessageId, comoAgenteHumano, firmar);
    }
}
