/*
 * Reads CRM tickets from Crm_Relaciones and shapes them into dashboard counts, a paged list and a
 * single ticket detail. The two dashboard methods run the same pair of queries: a count of tickets
 * per state number and the list of state names. They join the two in memory and then bucket the
 * counts by comparing StateSlug.Of of each state name against fixed slug strings. The list and
 * detail methods left-join the reference tables, so a ticket whose phone type, channel, state or
 * contact route has no matching row still appears, with a null name. No state is shared between
 * calls, because each method opens and disposes its own SabioDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System.Data;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// Implementación del servicio de tickets de CRM.
    /// </summary>
    public partial class CRMTicketsService : ICRMTicketsService
    {
        // GET /api/crm/dashboard
        public async Task<CrmDashboardOverviewDTO?> GetDashboardOverviewAsync(string alias)
        {
            // The context is disposed when the method returns, so every query is materialized with
            // ToListAsync before that point and nothing lazy escapes.
            using var db = new SabioDbContext.SabioDbContext();

            // Conteo por estado: agrupamos tickets por número de estado
            var porEstado = await db.Crm_Relaciones
                .AsNoTracking()
                .GroupBy(r => r.Estado)
                .Select(g => new
                {
                    Estado = g.Key,
                    Cantidad = g.Count()
                })
                .ToListAsync();

            // Obtenemos los nombres actuales de los estados desde la tabla de referencia.
            var nombres = await db.Crm_Estados
                .AsNoTracking()
                .Select(e => new { e.Numero, e.Nombre })
                .ToListAsync();

            // Names are attached in memory after both lists are loaded. A state number that has
            // tickets but no Crm_Estados row still gets an entry, under a generated name.
            var estadosDetalle = porEstado.Select(s =>
            {
                // If two Crm_Estados rows share a Numero, the first one returned wins. For
                // example, state 7 with no reference row is labelled "Estado #7".
                var nombre = nombres.FirstOrDefault(n => n.Numero == s.Estado)?.Nombre ?? $"Estado #{s.Estado}";
                return new
                {
                    Estado = s.Estado,
                    Nombre = nombre,
                    Cantidad = s.Cantidad
                };
            }).ToList();

            // The total covers every state, including states whose slug matches no bucket below,
            // so the four bucket counts need not add up to it. For example, nuevo with 5 tickets
            // and an unmatched state with 3 give a total of 8 but TicketsNuevos of 5.
            int totalTickets = estadosDetalle.Sum(t => t.Cantidad);

            // "Nuevos" = tickets en el estado "nuevo".
            var ticketsNuevos = estadosDetalle
                .Where(t => StateSlug.Of(t.Nombre) == "nuevo")
                .Sum(t => t.Cantidad);

            // "En proceso" = estados donde el agente está trabajando el ticket.
            var ticketsEnProceso = estadosDetalle
                .Where(t => new[] { "contactado", "en-proceso" }.Contains(StateSlug.Of(t.Nombre)))
                .Sum(t => t.Cantidad);

            // "Finalizados" = estado Solucionado.
            var ticketsFinalizados = estadosDetalle
                .Where(t => StateSlug.Of(t.Nombre) == "solucionado")
                .Sum(t => t.Cantidad);

            // "En espera" = tickets en participación cerrada.
            var ticketsEnEspera = estadosDetalle
                .Where(t => StateSlug.Of(t.Nombre) == "en-participacion-cerrada")
                .Sum(t => t.Cantidad);

            // Estados has no OrderBy, so its order is whatever order the grouped query returns.
            return new CrmDashboardOverviewDTO
            {
                Estados = estadosDetalle.Select(t => new CrmEstadoStatDTO
                {
                    Estado = t.Estado,
                    Nombre = t.Nombre,
                    Cantidad = t.Cantidad
                }).ToList(),
                TotalTickets = totalTickets,
                TicketsNuevos = ticketsNuevos,
                TicketsEnProceso = ticketsEnProceso,
                TicketsFinalizados = ticketsFinalizados,
                TicketsEnEspera = ticketsEnEspera,
            };
        }

        // GET /api/crm/tickets/stats
        public async Task<CrmDashboardStatsDTO?> GetDashboardStatsAsync(string alias)
        {
            // Repeats the overview's two queries and name merge, but returns only the totals and
            // the buckets, without the per-state list.
            using var db = new SabioDbContext.SabioDbContext();

            // Conteo por estado: agrupamos tickets por número de estado
            var porEstado = await db.Crm_Relaciones
                .AsNoTracking()
                .GroupBy(r => r.Estado)
                .Select(g => new
                {
                    Estado = g.Key,
                    Cantidad = g.Count()
                })
                .ToListAsync();

            // Obtenemos los nombres de estados desde la tabla de referencia
            var nombres = await db.Crm_Estados
                .AsNoTracking()
                .Select(e => new { e.Numero, e.Nombre })
                .ToListAsync();

            // Asocia los nombres a cada conteo
            var stats = porEstado.Select(s =>
            {
                // Uses the same fallback label as the overview, so both endpoints bucket
                // identically for states that are missing from the reference table.
                var nombre = nombres.FirstOrDefault(n => n.Numero == s.Estado)?.Nombre ?? $"Estado #{s.Estado}";
                return new
                {
                    Estado = s.Estado,
                    Nombre = nombre,
                    Cantidad = s.Cantidad
                };
            }).ToList();

            // Agregamos el total general
            var dto = new CrmDashboardStatsDTO
            {
                TotalTickets = stats.Sum(t => t.Cantidad),
                TicketsNuevos = stats.Where(t => StateSlug.Of(t.Nombre) == "nuevo").Sum(t => t.Cantidad),
                TicketsEnProceso = stats.Where(t => new[] { "contactado", "en-proceso" }.Contains(StateSlug.Of(t.Nombre))).Sum(t => t.Cantidad),
                TicketsFinalizados = stats.Where(t => StateSlug.Of(t.Nombre) == "solucionado").Sum(t => t.Cantidad),
                TicketsEnEspera = stats.Where(t => StateSlug.Of(t.Nombre) == "en-participacion-cerrada").Sum(t => t.Cantidad),
            };

            // The bucket rules here must stay in step with GetDashboardOverviewAsync, or the two
            // endpoints will report different numbers for the same data.
            return dto;
        }

        // GET /api/crm/tickets
        public async Task<List<TicketResumenDTO>> GetListAsync(
            string alias,
            int limit,
            int offset,
            int cantidad,
            string texto = null,
            int? diasCerrados = null,
            int? numero = null)
        {
            // Builds a single IQueryable. The filters below are chained onto it as additional
            // Where clauses, so they combine with AND and run in one database round trip.
            using var db = new SabioDbContext.SabioDbContext();

            // Each join uses into plus DefaultIfEmpty to act as a left join. A plain join would
            // silently drop tickets whose foreign number has no reference row.
            var query =
                from r in db.Crm_Relaciones
                join te in db.Crm_TipoTelefono on r.TelefonoTipo equals te.Numero into telJoin
                from te in telJoin.DefaultIfEmpty()
                join ca in db.Crm_Canales on r.Canal equals ca.Numero into canJoin
                from ca in canJoin.DefaultIfEmpty()
                join es in db.Crm_Estados on r.Estado equals es.Numero into estJoin
                from es in estJoin.DefaultIfEmpty()
                join vc in db.Crm_ViaContacto on r.ViaContacto equals vc.Numero into viaJoin
                from vc in viaJoin.DefaultIfEmpty()
                select new
                {
                    // The projection selects only the columns the summary needs, and the null
                    // checks on te, ca, es and vc are what carry the left-join misses through as
                    // null names.
                    Numero = r.Numero,
                    TelefonoTipo = te != null ? te.Nombre : (string?)null,
                    Telefono = r.Telefono,
                    Canal = ca != null ? ca.Nombre : (string?)null,
                    Estado = r.Estado,
                    EstadoNombre = es != null ? es.Nombre : (string?)null,
                    ViaContacto = r.ViaContacto,
                    ViaContactoNombre = vc != null ? vc.Nombre : (string?)null,
                    Precarga = r.Precarga,
                    Imei = r.Imei,
                    Carrier = r.Carrier,
                    Direccion = r.Direccion,
                    Iccid = r.Iccid,
                    CaracteristicaEqual = r.CaracteristicaEqual,
                    VistoPorAgente = r.VistoPorAgente,
                    Obsolmedorn = r.Obsolmedorn,
                    FechaAlta = r.FechaAlta,
                    UltimaModificacion = r.UltimaModificacion,
                    FechaCerrado = r.FechaCerrado,
                    Asignado = r.Asignado,
                    UsuarioAlta = r.UsuarioAlta,
                    UsuarioModifica = r.UsuarioModifica,
                };

            // ----- Filtros -----
            if (!string.IsNullOrWhiteSpace(texto))
            {
                // The search text and each column are lowercased, which makes the substring match
                // case-insensitive. The null guards keep rows with empty columns from failing the
                // comparison.
                var t = texto.ToLower();
                query = query.Where(x =>
                    (x.Telefono != null && x.Telefono.ToLower().Contains(t)) ||
                    (x.Obsolmedorn != null && x.Obsolmedorn.ToLower().Contains(t)) ||
                    (x.Imei != null && x.Imei.ToLower().Contains(t)));
            }
            // Keeps only closed tickets whose closing time is at or after now minus the given
            // days. For example, diasCerrados = 7 keeps tickets closed within the last seven days,
            // and open tickets (with a null FechaCerrado) are excluded.
            if (diasCerrados.HasValue)
            {
                var cutoff = DateTime.UtcNow.AddDays(-diasCerrados.Value);
                query = query.Where(x => x.FechaCerrado != null && x.FechaCerrado >= cutoff);
            }
            // A ticket number narrows the result to at most one row, but paging still applies, so
            // a nonzero offset can return an empty list.
            if (numero.HasValue)
            {
                query = query.Where(x => x.Numero == numero.Value);
            }

            // When offset is 0 the subtracted term is 0 × cantidad = 0, and otherwise it is 0
            // directly, so faltantes equals cantidad in both cases.
            var faltantes = cantidad - (offset == 0 ? offset * cantidad : 0);

            // Ordering by descending Numero before Skip gives a stable page sequence with the
            // highest numbers first. Offset counts rows, not pages: offset 20 with cantidad 10
            // returns the 21st through 30th rows.
            var datos = await query
                .OrderByDescending(x => x.Numero)
                .Skip(offset)
                .Take(faltantes)
                .ToListAsync();

            // Convertimos las filas a DTO.
            var tickets = datos.Select(t => new TicketResumenDTO
            {
                Numero = t.Numero,
                TelefonoTipo = t.TelefonoTipo,
                Telefono = t.Telefono,
                Canal = t.Canal,
                Estado = t.Estado,
                EstadoNombre = t.EstadoNombre,
                ViaContacto = t.ViaContacto,
                ViaContactoNombre = t.ViaContactoNombre,
                Precarga = t.Precarga,
                Imei = t.Imei,
                Carrier = t.Carrier,
                Direccion = t.Direccion,
                Iccid = t.Iccid,
                CaracteristicaEqual = t.CaracteristicaEqual,
                VistoPorAgente = t.VistoPorAgente,
                Obsolmedorn = t.Obsolmedorn,
                FechaAlta = t.FechaAlta,
                UltimaModificacion = t.UltimaModificacion,
                FechaCerrado = t.FechaCerrado,
                Asignado = t.Asignado,
                UsuarioAlta = t.UsuarioAlta,
                UsuarioModifica = t.UsuarioModifica,
            }).ToList();

            return tickets;
        }

        // GET /api/crm/tickets/{ticketNumero}
        public async Task<TicketDetalleDTO?> GetByNumeroAsync(string alias, int ticketNumero)
        {
            // The where clause comes before the joins, so only the requested ticket is joined.
            // FirstOrDefaultAsync yields null when no ticket has that number.
            using var db = new SabioDbContext.SabioDbContext();

            // Detalle del ticket con descripciones de estado/canal/via
            var detalle = await (
                from r in db.Crm_Relaciones
                where r.Numero == ticketNumero
                join ca in db.Crm_Canales on r.Canal equals ca.Numero into canJoin
                from ca in canJoin.DefaultIfEmpty()
                join es in db.Crm_Estados on r.Estado equals es.Numero into estJoin
                from es in estJoin.DefaultIfEmpty()
                join vc in db.Crm_ViaContacto on r.ViaContacto equals vc.Numero into viaJoin
                from vc in viaJoin.DefaultIfEmpty()
                select new TicketDetalleDTO
                {
                    // Unlike the list, the detail returns the raw Canal number alongside
                    // CanalNombre and includes Alias, but it has no phone-type join.
                    Numero = r.Numero,
                    Alias = r.Alias,
                    Telefono = r.Telefono,
                    Canal = r.Canal,
                    CanalNombre = ca != null ? ca.Nombre : null,
                    Estado = r.Estado,
                    EstadoNombre = es != null ? es.Nombre : null,
                    ViaContacto = r.ViaContacto,
                    ViaContactoNombre = vc != null ? vc.Nombre : null,
                    CaracteristicaEqual = r.CaracteristicaEqual,
                    Precarga = r.Precarga,
                    Imei = r.Imei,
                    Carrier = r.Carrier,
                    Direccion = r.Direccion,
                    Iccid = r.Iccid,
                    VistoPorAgente = r.VistoPorAgente,
                    Obsolmedorn = r.Obsolmedorn,
                    FechaAlta = r.FechaAlta,
                    UltimaModificacion = r.UltimaModificacion,
                    FechaCerrado = r.FechaCerrado,
                    Asignado = r.Asignado,
                    UsuarioAlta = r.UsuarioAlta,
                    UsuarioModifica = r.UsuarioModifica,
                }
            ).FirstOrDefaultAsync();

            // A null result means the ticket number does not exist. Callers receive null rather
            // than an exception and can map that to a not-found response.
            if (detalle is null) return null;

            return detalle;
        }
    }
}
