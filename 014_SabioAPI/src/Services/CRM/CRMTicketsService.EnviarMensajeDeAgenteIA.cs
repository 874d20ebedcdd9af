/*
 * Posts an AI agent's message to a CRM ticket in the database picked by the alias, but only if the
 * ticket exists and its state is not a closing one. Delivery is then handed to the shared internal
 * sender with the human-agent flag set.
 */
using SabioAPI.Interfaces.CRM;
using Comunes;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        public async Task<CrmEnvioMensajeResultado> EnviarMensajeDeAgenteIAAsync(string? alias, int ticketNumero, string texto, int agenteCrm, bool notaInterna)
        {
            if (string.IsNullOrWhiteSpace(alias)) throw new InvalidOperationException("Falta el alias para el mensaje del agente");
            using (var context = _dbContextFactory.CreateDbContext(alias))
            {
                // Left join on state, so a ticket whose state number has no row in Crm_Estados
                // still returns a row with a null Nombre.
                var t = await context.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == ticketNumero)
                    .GroupJoin(context.Crm_Estados.AsNoTracking(), r => r.Estado, e => e.Numero,
                        (r, ej) => new { r, ej })
                    .SelectMany(x => x.ej.DefaultIfEmpty(), (x, e) => new { x.r.Estado, Nombre = e != null ? e.Nombre : null })
                    .FirstOrDefaultAsync();
                // A missing ticket gets the same not-delivered result as a closed one. It is
                // returned, not thrown.
                if (t == null || CrmServicioConfig.EsCierre(alias, t.Estado, t.Nombre))
                    return CrmEnvioMensajeResultado.NoEntregado("El ticket está cerrado.");
            }
            // This runs after the lookup context is disposed.
            return await EnviarMensajeInternoAsync(alias, ticketNumero, texto, agenteCrm, notaInterna, null, false, comoAgenteHumano: true);
        }
    }
}
