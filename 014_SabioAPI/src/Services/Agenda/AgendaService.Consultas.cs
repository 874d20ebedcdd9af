/*
 * Answers three read-only questions from the agenda's alert rows: when given users are busy, how
 * many of the caller's open items are due by today, and which records can be linked to an event.
 * Each public method starts from Contexto() for the database alias and user id and opens its own
 * context through dbFactory. Failures come back as an empty result plus a message instead of an
 * exception. The busy and pending queries share one filter: the agenda mark (or the CRM marks when
 * UsaCrm is on) and completion below 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using static Comunes.MyLogger;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        /// <summary>
        /// Returns a busy slot for each occurrence, within desde..hasta, of every open item
        /// belonging to the given users, or an empty list plus a message on failure.
        /// </summary>
        public async Task<(List<AgendaOcupado> ocupados, string? error)> OcupadosAsync(
            IReadOnlyCollection<int> usuarios, DateTime desde, DateTime hasta, CancellationToken ct = default)
        {
            try
            {
                var (bd, idUsuario) = Contexto();
                if (bd is null) return (new List<AgendaOcupado>(), "No se pudo identificar la empresa o el usuario.");

                // Asking about anyone other than the caller requires PuedeDelegarAsync; a list
                // holding only the caller's own id skips that check.
                if (usuarios.Any(u => u != idUsuario) && !await PuedeDelegarAsync(bd)) // recordar a otros ↔ ver su disponibilidad
                    return (new List<AgendaOcupado>(), "Este usuario no tiene el permiso «Agenda: recordar a otros y otros mails»: no puede ver cuándo están libres los demás.");

                // Usuari is a short column, so ids outside 1..32767 are dropped and duplicates
                // removed; for example {5, 5, 0, 40000} becomes {5}.
                var numeros = usuarios.Where(u => u is > 0 and <= short.MaxValue).Select(u => (short)u).Distinct().ToList();
                var crm = UsaCrm(bd);
                using var context = dbFactory.CreateDbContext(bd);
                // Every open row of those users is loaded regardless of dates; the window is
                // applied afterwards, row by row, in AgendaReglas.Ocurrencias.
                var alertas = await context.Alertas.AsNoTracking().Where(a =>
                    numeros.Contains(a.Usuari) &&
                    (a.Priori == Marca || (crm && (a.Priori == MarcaCrmTicket || a.Priori == MarcaCrmAlerta))) &&
                    (a.Comple ?? 0) < 100).ToListAsync();

                var ocupados = new List<AgendaOcupado>();
                foreach (var fila in alertas)
                {
                    // Rows that Mapear cannot turn into an item yield no slots.
                    var item = Mapear(fila, fila.Usuari, bd);
                    if (item is null) continue;
                    // Each slot lasts at least 15 minutes: Duracion 0 gives inicio..inicio+15,
                    // while Duracion 45 gives a 45-minute slot.
                    foreach (var inicio in AgendaReglas.Ocurrencias(item, desde, hasta))
                        ocupados.Add(new AgendaOcupado(fila.Usuari, inicio, inicio.AddMinutes(Math.Max(item.Duracion, 15))));
                }
                return (ocupados, null);
            }
            catch (Exception ex)
            {
                Registrar(ex, "ver cuándo están libres");
                return (new List<AgendaOcupado>(), "No se pudo leer la agenda. Si vuelve a pasar, avisale al administrador.");
            }
        }

        /// <summary>El contador del menú de la agenda: cuántos pendientes tiene quien mira la agenda del planner. Arranca en cero: si el parámetro está apagado o la consulta falla, el resto de la agenda sigue.</summary>
        public async Task<AgendaPendientesDTO> PendientesAsync(CancellationToken ct = default)
        {
            // Contexto is read outside the try, so Habilitada is set even when the count later
            // fails and Pendientes keeps its default.
            var (bd, idUsuario) = Contexto();
            var resumen = new AgendaPendientesDTO { Habilitada = Habilitada(configuration, bd) };
            try
            {
                if (bd is null || !resumen.Habilitada) return resumen;
                // Cast to short to compare against the short Usuari column.
                var usuario = (short)idUsuario;
                var hoy = Ahora().Date;
                var manana = hoy.AddDays(1);
                var crm = UsaCrm(bd);
                using var context = dbFactory.CreateDbContext(bd);
                // Counts open items due before tomorrow's midnight, so overdue ones and today's
                // both count; at 15:00 on a given day the cut is the next day at 00:00. Rows with
                // no Vencim never count.
                resumen.Pendientes = await context.Alertas.AsNoTracking().CountAsync(a =>
                    a.Usuari == usuario &&
                    (a.Priori == Marca || (crm && (a.Priori == MarcaCrmTicket || a.Priori == MarcaCrmAlerta))) &&
                    (a.Comple ?? 0) < 100 &&
                    a.Vencim != null && a.Vencim < manana);
            }
            catch (Exception ex) { logger.Warning(ex, "Agenda · no se pudieron contar los pendientes"); }
            return resumen;
        }

        /// <summary>Lo que se puede atar a un evento: hasta 12 del tipo pedido cuyo nombre contiene el texto, o
        /// cuyo número es el texto. Pide la pantalla del tipo, como al atarlo.</summary>
        public async Task<AgendaVinculosDTO> BuscarVinculosAsync(AgendaVinculo tipo, string? texto)
        {
            var dto = new AgendaVinculosDTO();
            try
            {
                var (alias, _) = Contexto();
                if (alias is null) return Fallar(dto, CreateUnauthorizedError("No se pudo identificar la empresa o el usuario."));
                // The search text is trimmed and cut to 60 characters; empty text returns an empty
                // list with no error.
                var q = (texto ?? string.Empty).Trim();
                if (q.Length > 60) q = q[..60];
                if (q.Length == 0) return dto;
                // Text that is not an integer sets n to -1 for the number comparisons below.
                var n = int.TryParse(q, out var numero) ? numero : -1;
                using var db = dbFactory.CreateDbContext(alias);
                // A new dictionary is passed, so permission results are not reused between calls.
                if (!await PuedeVincularAsync(db, alias, tipo, new Dictionary<AgendaVinculo, bool>()))
                    return Fallar(dto, CreateUnauthorizedError($"No tenés en el menú la pantalla de {AgendaReglas.NombreVinculo(tipo).ToLowerInvariant()}s."));
                // Each branch matches by number or name and takes 12. Clients, users and sellers
                // exclude disabled rows and sort by name. Vouchers match the entry number or the
                // exact Nrocom text, newest first. Tickets apply only when UsaCrm is on; otherwise
                // they fall to the empty default.
                dto.Opciones = tipo switch
                {
                    AgendaVinculo.Cliente => await db.Cuentas.AsNoTracking().Where(c => c.Tipo == 1 && c.Habili != true && (c.Numint == n || c.Nombre.Contains(q)))
                        .OrderBy(c => c.Nombre).Take(12).Select(c => new AgendaVinculoOpcionDTO { Numero = c.Numint, Nombre = c.Nombre }).ToListAsync(),
                    AgendaVinculo.Usuario => await db.Usuarios.AsNoTracking().Where(u => u.Habili != true && (u.Numero == n || u.Nombre.Contains(q)))
                        .OrderBy(u => u.Nombre).Take(12).Select(u => new AgendaVinculoOpcionDTO { Numero = u.Numero, Nombre = u.Nombre }).ToListAsync(),
                    AgendaVinculo.Vendedor => await db.Vendedores.AsNoTracking().Where(v => v.Deshab != true && (v.Numero == n || v.Nombre.Contains(q)))
                        .OrderBy(v => v.Nombre).Take(12).Select(v => new AgendaVinculoOpcionDTO { Numero = v.Numero, Nombre = v.Nombre }).ToListAsync(),
                    AgendaVinculo.Comprobante => await db.Movcontables.AsNoTracking().Where(m => m.Asient == n || m.Nrocom == q)
                        .OrderByDescending(m => m.Fecha).Take(12).Select(m => new AgendaVinculoOpcionDTO { Numero = m.Asient, Extra = m.Compro.Trim(), Nombre = m.Compro.Trim() + " " + m.Nrocom }).ToListAsync(),
                    AgendaVinculo.Ticket when UsaCrm(alias) => await db.Crm_Relaciones.AsNoTracking().Where(t => t.Numero == n || t.Titulo.Contains(q))
                        .OrderByDescending(t => t.Numero).Take(12).Select(t => new AgendaVinculoOpcionDTO { Numero = t.Numero, Nombre = t.Titulo }).ToListAsync(),
                    AgendaVinculo.Tarea => await db.Mov_Relaciones.AsNoTracking().Where(m => m.Numero == n || m.Despro.Contains(q))
                        .OrderByDescending(m => m.Numero).Take(12).Select(m => new AgendaVinculoOpcionDTO { Numero = m.Numero, Nombre = m.Despro }).ToListAsync(),
                    _ => new List<AgendaVinculoOpcionDTO>(),
                };
                // Task names are rebuilt with TextoTarea from number and description; every other
                // name is trimmed, and null becomes empty.
                foreach (var o in dto.Opciones) o.Nombre = tipo == AgendaVinculo.Tarea ? TextoTarea(o.Numero, o.Nombre) : o.Nombre?.Trim() ?? string.Empty;
                return dto;
            }
            catch (Exception ex)
            {
                Registrar(ex, "buscar qué atar al evento");
                return Fallar(dto, CreateGenericError("No se pudo buscar. Si vuelve a pasar, avisale al administrador.", ex, 500));
            }
        }

        /// <summary>
        /// Wraps the permission check without a cancellation token, using the caller's dictionary
        /// as cache.
        /// </summary>
        private Task<bool> PuedeVincularAsync(SabioDbContext.SabioDbContext db, string alias, AgendaVinculo tipo, Dictionary<AgendaVinculo, bool> cache) =>
            TienePermisoVinculoAsync(tipo, alias, db, cache, CancellationToken.None);

        /// <summary>Si el usuario tiene la pantalla asociada al tipo: el CRM vive aparte, el DS pide CRM y el resto alcanza con ser supervisor o tener permiso en una de sus pantallas.</summary>
        private async Task<bool> TienePermisoVinculoAsync(AgendaVinculo tipo, string alias, SabioDbContext.SabioDbContext db, Dictionary<AgendaVinculo, bool> cache, CancellationToken ct)
        {
            // A cached answer, true or false, is returned without touching the database.
            if (cache.TryGetValue(tipo, out var tiene)) return tiene;
            tiene = false;
            // Tasks depend only on the planner's Usar permission, not on screens.
            if (tipo == AgendaVinculo.Tarea) tiene = (await plannerAcceso.PermisosAsync(alias)).Usar;
            else if (PantallasVinculo.TryGetValue(tipo, out var pantallas) && (tipo != AgendaVinculo.Ticket || UsaCrm(alias)))
            {
                // Supervisors pass. Otherwise all Usecase codes that have a form are loaded, and
                // those in this type's screen list are checked one by one until one is permitted.
                // A type missing from PantallasVinculo, or Ticket without CRM, stays false.
                if ((await config.EsUsuarioSupervisorAsync(alias)))
                    tiene = true;
                else foreach (var codigo in (await db.Usecase.AsNoTracking().Where(u => u.Formul != null).Select(u => new { u.Codigo, u.Formul }).ToListAsync())
                    .Where(u => pantallas.Contains(u.Codigo.Trim())).Select(u => u.Codigo.Trim()))
                    if (await config.TienePermisoAsync(alias, codigo)) { tiene = true; break; }
            }
            // The result is stored in the cache even when false, so repeated types in one request
            // are checked once.
            return cache[tipo] = tiene;
        }
    }
}
