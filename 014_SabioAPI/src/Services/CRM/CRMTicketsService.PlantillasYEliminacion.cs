using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

public partial class CRMTicketsService : ICRMTicketsService
{
    /// <summary>
    /// Dispara las plantillas configuradas para <paramref name="disparador"/>
    /// sobre el ticket.
    /// </summary>
    public async Task DispararPlantillasAsync(string alias, string disparador, int ticketNumero,
        int? agenteNumero = null, bool soloSugeridas = false)
    {
        // Any failure in this method is only logged, so callers never see an exception from firing
        // templates.
        try
        {
            ICrmPlantillasService? plantillas = _serviceProvider.GetService<ICrmPlantillasService>();
            // If no template service is registered, firing is skipped without error.
            if (plantillas == null) return;

            using var dbContext = _dbContextFactory.CreateDbContext(alias);

            var ticket = await dbContext.Crm_Relaciones.AsNoTracking()
                .Where(r => r.Numero == ticketNumero)
                .Select(r => new
                {
                    r.Estado,
                    r.Cuenta,
                    r.Tiporelacion,
                    r.Agente
                })
                .FirstOrDefaultAsync();
            // A ticket number that doesn't exist fires nothing and reports nothing.
            if (ticket == null) return;

            // Datos para los merges. La firma lleva el nombre del agente.
            string? nombreCliente = await dbContext.Cuentas.AsNoTracking()
                .Where(c => c.Numint == ticket.Cuenta)
                .Select(c => c.Nombre)
                .FirstOrDefaultAsync();
            // The company name is taken from the row with the lowest Numero.
            string? nombreEmpresa = await dbContext.Empresas.AsNoTracking()
                .OrderBy(e => e.Numero)
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync();

            // An explicit agent overrides the ticket's owner. For a channel agent no name is
            // looked up, so the agent nick stays null.
            int agenteBuscado = agenteNumero ?? ticket.Agente;
            string? nickAgente = null;
            if (!EsAgenteCanal(agenteBuscado))
            {
                nickAgente = await dbContext.Crm_Agentes.AsNoTracking()
                    .Where(a => a.Numero == agenteBuscado)
                    .Select(a => a.Nombre)
                    .FirstOrDefaultAsync();
            }

            // Se pasan Estado, Tiporelacion y Cuenta del ticket para resolver
            // la plantilla.
            await plantillas.DispararAsync(alias, disparador, ticketNumero,
                new CrmPlantillaContexto(nombreCliente, nickAgente, nombreEmpresa, ticketNumero),
                ticket.Estado, ticket.Tiporelacion, ticket.Cuenta, soloSugeridas);
        }
        catch (Exception ex)
        {
            // La plantilla es complemento: un fallo (p.ej. mail sin configurar)
            // nunca debe revertir el alta/actualización del ticket.
            Comunes.MyLogger.logger.Error(ex,
                "CRM: falló el disparador de plantillas {Disparador} del ticket {Ticket}",
                disparador, ticketNumero);
        }
    }

    /// <summary>
    /// Elimina un ticket. Sólo lo puede hacer el dueño o un supervisor
    /// (cualquiera, si el ticket es de un agente canal).
    /// </summary>
    public async Task EliminarTicketAsync(int ticketNumero)
    {
        // Without an alias there is no database to open, so this fails before any query.
        HttpContext? httpContext = _httpContextAccessor.HttpContext;
        string? alias = httpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias))
            throw new InvalidOperationException("No se pudo obtener el alias del usuario");

        using var db = _dbContextFactory.CreateDbContext(alias);

        // This untracked copy outlives the row and supplies the title and account for the log and
        // the chat silencing after the delete.
        Crm_RelacionesModel? ticketData = await db.Crm_Relaciones.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Numero == ticketNumero);
        if (ticketData == null)
            throw new KeyNotFoundException($"El ticket #{ticketNumero} no existe: quizás ya lo eliminaron.");

        // The supervisor check runs last and is only queried when the caller is not the owner and
        // the ticket is not a channel agent's.
        int agenteActual = await ResolverAgenteActualAsync(db);
        if (ticketData.Agente != agenteActual && !EsAgenteCanal(ticketData.Agente) &&
            !await EsSupervisorAsync(alias))
            throw new InvalidOperationException("Sólo el dueño del ticket o un supervisor lo puede eliminar.");

        // Se calcula antes del borrado: si el ticket seguía abierto, después
        // se silencia el chat de la cuenta.
        bool estabaAbierto = !await EsEstadoCierreAsync(db, ticketData.Estado, alias);

        // El borrado corre bajo el candado de numeración, para que el próximo
        // número de ticket no se asigne en paralelo con el borrado.
        IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
        var usuariosAvisar = new List<int>();
        // The lock is held across every retry of the strategy and released once the commit is done
        // or has failed.
        using (IDisposable candado = await CrmNumeracionCandado.TomarAsync(alias))
        {
            // The strategy may run this delegate again, so the transaction is opened inside it.
            // The user list is reassigned rather than appended, so a retry leaves no duplicates.
            await strategy.ExecuteAsync(async () =>
            {
                await using IDbContextTransaction transaccion = await db.Database.BeginTransactionAsync();

                // Antes del borrado, para saber a quién avisarle que la
                // grilla cambió.
                usuariosAvisar = await db.Usuarios
                    .Select(u => (int)u.Numero)
                    .ToListAsync();

                // A set-based delete skips the change tracker. It still joins the open
                // transaction, so it is undone if the commit is never reached.
                // Primero el detalle y las interacciones del ticket, que apuntan a su fila.
                await db.Crm_Det_Mov_Relaciones
                    .Where(d => db.Crm_Mov_Relaciones.Any(m => m.Numero == d.Movrelacion && m.Relacion == ticketNumero))
                    .ExecuteDeleteAsync();
                await db.Crm_Mov_Relaciones
                    .Where(m => m.Relacion == ticketNumero)
                    .ExecuteDeleteAsync();
                await db.Crm_Relaciones
                    .Where(r => r.Numero == ticketNumero)
                    .ExecuteDeleteAsync();

                await transaccion.CommitAsync();
            });
        }

        // This log runs only after the commit succeeded, because a failed delete throws out of the
        // lock block.
        Comunes.MyLogger.logger.Information(
            "CRM: el agente {Agente} eliminó el ticket #{Ticket} («{Titulo}», cuenta {Cuenta}) de {Alias}",
            agenteActual, ticketNumero, ticketData.Titulo, ticketData.Cuenta, alias);

        // El ticket ya no está: se avisa a los usuarios para que lo reconsulten.
        if (usuariosAvisar.Count > 0)
            SabioAPI.Services.Agenda.AgendaService.AvisarCambioExterno(alias, usuariosAvisar);

        // Descarta la encuesta pendiente del ticket.
        _serviceProvider.GetService<ICrmCierre>()?.DescartarEncuesta(alias, ticketNumero);
        // Y olvida el hilo de mail del ticket.
        _serviceProvider.GetService<ICrmMailCanal>()?.OlvidarTicket(alias, ticketNumero);

        // Si el ticket seguía abierto, se silencia el chat de la cuenta.
        if (estabaAbierto)
        {
            // The delete is already committed here, so a failure to silence the chat is only
            // logged and the ticket notice below still goes out.
            try
            {
                SabioAPI.Services.WhatsApp.IBandejaWhatsAppService? bandeja =
                    _serviceProvider.GetService<SabioAPI.Services.WhatsApp.IBandejaWhatsAppService>();
                if (bandeja != null)
                    await bandeja.SilenciarPorCierreTicketAsync(alias, ticketData.Cuenta);
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex,
                    "CRM: ticket #{Ticket} eliminado pero no se pudo silenciar el chat", ticketNumero);
            }
        }

        // Siempre: avisa el cambio del ticket.
        AvisarTicket(alias, ticketNumero);
    }
}
