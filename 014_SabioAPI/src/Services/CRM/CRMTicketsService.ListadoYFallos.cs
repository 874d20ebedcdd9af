/*
 * Lists CRM ticket summaries for the current user's alias and records WhatsApp delivery failures
 * on tickets. ObtenerTodosAsync narrows the relation query with one filter at most, then hands the
 * query to ObtenerTodosInternoAsync. It then sets each summary's closed flag from the account's
 * configuration and swaps in quoted WhatsApp text read from detail sidecars.
 * RegistrarFalloEntregaAsync finds the ticket that owns a message detail and posts an automatic
 * notice to it. Both methods open their own database context for the alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using SabioAPI.Interfaces.CRM;
using Comunes;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using SabioAPI.Extensions;

namespace SabioAPI.Services.CRM
{
    public partial class CRMTicketsService : ICRMTicketsService
    {
        public async Task<List<TicketResumenDTO>> ObtenerTodosAsync(int? numero, int? diasCerrados, string? texto)
        {
            try
            {
                string? alias = _httpContextAccessor.HttpContext?.User.GetAlias();
                // Without an alias no per-account context can be created, so the caller gets an
                // empty list instead of an error.
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Warning("CRMTicketsService.ObtenerTodosAsync: no se pudo obtener el alias");
                    return new List<TicketResumenDTO>();
                }

                using SabioDbContext.SabioDbContext db = _dbContextFactory.CreateDbContext(alias);

                int agenteIAId = ObtenerAgenteIAId();
                var relaciones = db.Crm_Relaciones.AsNoTracking();

                // Filters are exclusive: a ticket number wins over text, and text wins over
                // diasCerrados. With none of them, every relation is listed.
                if (numero != null)
                {
                    int soloTicket = numero.Value;
                    relaciones = relaciones.Where(r => r.Numero == soloTicket);
                }
                else if (!string.IsNullOrWhiteSpace(texto))
                {
                    // Tickets con algún movimiento que contenga el texto buscado.
                    List<int> encontrados = await BuscarTicketsAsync(db, texto.Trim());
                    // If the search finds nothing, the list is empty and so is the result.
                    relaciones = relaciones.Where(r => encontrados.Contains(r.Numero));
                }
                // Filtro por antigüedad: incluye siempre los tickets abiertos y, entre
                // los cerrados, solo los que tienen algún movimiento posterior a la fecha.
                else if (diasCerrados is > 0)
                {
                    List<int> cerrados = await ObtenerEstadosCerradosAsync(db, alias);
                    // Example: with diasCerrados 7 and today the 10th, desde is midnight on the
                    // 3rd. A closed ticket then needs a movement at or after that moment, while
                    // open tickets are always kept.
                    DateTime desde = DateTime.Today.AddDays(-diasCerrados.Value);

                    relaciones = relaciones.Where(r =>
                        !cerrados.Contains(r.Estado) ||
                        db.Crm_Mov_Relaciones.Any(m =>
                            m.Relacion == r.Numero && m.Fechahora >= desde));
                }

                List<TicketResumenDTO> resultado = await ObtenerTodosInternoAsync(db, agenteIAId, relaciones);

                // El cierre se resuelve aquí, según la configuración de cada cuenta, para que
                // el frontend no tenga que saber qué estados equivalen a un ticket cerrado.
                foreach (TicketResumenDTO ticket in resultado)
                {
                    ticket.Cerrado = CrmServicioConfig.EsCierre(alias, ticket.EstadoNumero, ticket.EstadoNombre);
                }

                // Sidecars are only requested for last messages that carry a positive detail
                // number and contain '?', which keeps reads to the tickets that may need them.
                var ticketsConDetalle = resultado
                    .Where(t => t.UltimoMensajeDetalle is > 0 && (t.UltimoMensaje?.Contains('?') ?? false))
                    .Select(t => t.UltimoMensajeDetalle!.Value)
                    .ToList();

                // El texto de las citas de WhatsApp se guarda en el sidecar de cada detalle:
                // solo se lee para los tickets cuyo último mensaje lo necesita.
                if (ticketsConDetalle.Count > 0)
                {
                    Dictionary<int, CrmWhatsAppSidecar> citasPorDetalle =
                        _mediaStorage.LeerCitasWhatsApp(alias, ticketsConDetalle);

                    foreach (TicketResumenDTO ticket in resultado)
                    {
                        // Tickets with no detail, with no sidecar entry, or for which TextoDe
                        // returns null keep their original last message.
                        if (ticket.UltimoMensajeDetalle is not int detalle)
                        {
                            continue;
                        }
                        if (!citasPorDetalle.TryGetValue(detalle, out CrmWhatsAppSidecar sidecar))
                        {
                            continue;
                        }

                        string? textoCita = sidecar.TextoDe(ticket.UltimoMensaje);
                        if (textoCita != null)
                        {
                            ticket.UltimoMensaje = textoCita;
                        }
                    }
                }

                return resultado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener tickets CRM");
                // Rethrown after logging, so callers still see the failure.
                throw;
            }
        }

        public async Task RegistrarFalloEntregaAsync(string alias, int detalleNumero, string motivo)
        {
            using SabioDbContext.SabioDbContext dbAviso = _dbContextFactory.CreateDbContext(alias);
            // Joins the detail to its movement to reach the owning ticket. The result is null when
            // no detail has that number.
            int? idRelacion = await (
                from d in dbAviso.Crm_Det_Mov_Relaciones.AsNoTracking()
                join m in dbAviso.Crm_Mov_Relaciones.AsNoTracking() on d.Movrelacion equals m.Numero
                where d.Numero == detalleNumero
                select (int?)m.Relacion).FirstOrDefaultAsync();

            // A null, zero or negative ticket means there is nowhere to post, so the failure is
            // silently dropped.
            if (idRelacion is not > 0)
            {
                return;
            }

            // The reason goes through Recortar with a limit of 400 before it is appended to the
            // notice text.
            await EnviarMensajeAutomaticoAsync(
                alias,
                idRelacion.Value,
                "WhatsApp no entregó un mensaje de este ticket: " + Recortar(motivo, 400),
                true);
        }
    }
}
