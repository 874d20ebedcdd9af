/*
 * Builds read-only views of CRM tickets: list rows and chat history. The summary method first
 * fills the caller's lookup caches with any missing state and account names. It then loads every
 * movement of the batch, with its detail, in a single query and groups the rows in memory per
 * ticket. The history method reads a single ticket's details in order and decides which bubbles
 * belong to the client.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Proyección del resumen de tickets (lista del CRM): cabecera del ticket con su estado, su cuenta,
/// el primer y el último movimiento y el texto del último mensaje.
/// </summary>
public static class CrmTicketResumenQueryHelper
{
    public static async Task<List<TicketResumenDTO>> ConstruirResumenesAsync(
        SabioDbContext.SabioDbContext db, List<SabioDbContext.Crm_RelacionesModel> relaciones, CrmRelacionesBatchLookups lookups)
    {
        var numeros = relaciones.Select(r => r.Numero).ToList();
        // Only states not already cached are queried. The caller's lookups are updated in place,
        // so reusing them across batches avoids repeated queries.
        var estados = relaciones.Select(r => r.Estado).Distinct().Where(e => !lookups.Estados.ContainsKey(e)).ToList();
        foreach (var e in await db.Crm_Estados.AsNoTracking().Where(e => estados.Contains(e.Numero)).ToListAsync())
            lookups.Estados[e.Numero] = e.Nombre;
        var cuentas = relaciones.Select(r => r.Cuenta).Distinct().Where(c => !lookups.Cuentas.ContainsKey(c)).ToList();
        // The phone is the mobile number when there is one, otherwise Telefo. Name and phone are
        // both trimmed.
        foreach (var c in await db.Cuentas.AsNoTracking().Where(c => cuentas.Contains(c.Numint))
                     .Select(c => new { c.Numint, c.Nombre, Telefono = c.Movil ?? c.Telefo }).ToListAsync())
            lookups.Cuentas[c.Numint] = (c.Nombre?.Trim(), c.Telefono?.Trim());

        // Movimientos de los tickets del lote con el detalle de cada uno (si lo tiene).
        var movs = await (
            from m in db.Crm_Mov_Relaciones.AsNoTracking()
            where numeros.Contains(m.Relacion)
            join d in db.Crm_Det_Mov_Relaciones.AsNoTracking() on m.Numero equals d.Movrelacion into dj
            from d in dj.DefaultIfEmpty()
            select new { m.Relacion, m.Numero, m.Fechahora, Detalle = d != null ? (int?)d.Numero : null, Texto = d != null ? d.Texto : null })
            .ToListAsync();
        // The left join gives one row per detail, or a single row with a null Detalle when a
        // movement has no detail. These rows are grouped by ticket here.
        var porTicket = movs.ToLookup(m => m.Relacion);

        return relaciones.Select(r =>
        {
            // Rows are sorted by date, then movement, then detail, with a null detail before any
            // number. A ticket with no movements gets null dates.
            var orden = porTicket[r.Numero].OrderBy(m => m.Fechahora).ThenBy(m => m.Numero).ThenBy(m => m.Detalle).ToList();
            // Movements without a detail count toward the dates but never provide the last
            // message.
            var ultimoMsg = orden.LastOrDefault(m => m.Detalle != null);
            // When a name is not cached, estadoNombre stays null and the account tuple holds null
            // name and phone.
            lookups.Estados.TryGetValue(r.Estado, out var estadoNombre);
            lookups.Cuentas.TryGetValue(r.Cuenta, out var cuenta);
            return new TicketResumenDTO
            {
                Numero = r.Numero,
                Titulo = r.Titulo,
                Canal = r.Canal,
                Asignado = r.Agente,
                EstadoNumero = r.Estado,
                Estado = estadoNombre,
                EstadoNombre = estadoNombre,
                CuentaNombre = cuenta.Nombre,
                Telefono = cuenta.Telefono,
                FechaAlta = orden.FirstOrDefault()?.Fechahora,
                FechaUltimoMov = orden.LastOrDefault()?.Fechahora,
                UltimaModificacion = orden.LastOrDefault()?.Fechahora,
                UltimoMensaje = ultimoMsg?.Texto ?? string.Empty,
                UltimoMensajeDetalle = ultimoMsg?.Detalle,
            };
        }).ToList();
    }

    /// <summary>
    /// Los mensajes del ticket como burbujas de chat, en orden: un detalle por burbuja, con su
    /// movimiento (fecha, agente, nota interna). Los movimientos del agente del canal son los del
    /// cliente (así los graba RegistrarMensajeHistoricoAsync).
    /// </summary>
    public static async Task<List<MensajeChatDTO>> ProyectarHistorialMensajesAsync(
        SabioDbContext.SabioDbContext db, int ticketNumero, int agenteCanal = 0)
    {
        // The join to the details is an inner join, so movements without a detail produce no
        // bubble. The media-type and agent joins are left joins and may give null names.
        var filas = await (
            from m in db.Crm_Mov_Relaciones.AsNoTracking()
            where m.Relacion == ticketNumero
            join d in db.Crm_Det_Mov_Relaciones.AsNoTracking() on m.Numero equals d.Movrelacion
            join t in db.Crm_Tipomedia.AsNoTracking() on d.Tipomedia equals t.Numero into tj
            from t in tj.DefaultIfEmpty()
            join a in db.Crm_Agentes.AsNoTracking() on m.Agente equals a.Numero into aj
            from a in aj.DefaultIfEmpty()
            orderby m.Fechahora, m.Numero, d.Numero
            select new { m.Agente, m.Fechahora, m.Interno, d.Numero, d.Texto, d.Tipomedia, d.Archivo,
                TipomediaNombre = t != null ? t.Nombre : null, AgenteNombre = a != null ? a.Nombre : null })
            .ToListAsync();

        return filas.Select(f =>
        {
            // A bubble is the client's when its agent is the channel agent and Interno is null or
            // 0. With agenteCanal 1111, agent 1111 and Interno null, the bubble shows agent 0 with
            // an empty name. Only Interno equal to 1 marks an internal note.
            bool cliente = f.Agente == agenteCanal && (f.Interno ?? 0) == 0;
            return new MensajeChatDTO
            {
                Numero = f.Numero,
                Texto = f.Texto,
                Tipomedia = f.Tipomedia,
                TipomediaNombre = f.TipomediaNombre?.Trim().ToLowerInvariant(),
                NombreArchivo = f.Archivo,
                FechaHora = f.Fechahora,
                AgenteNumero = cliente ? 0 : f.Agente,
                AgenteNombre = cliente ? string.Empty : f.AgenteNombre?.Trim() ?? string.Empty,
                OrigenTipo = cliente ? "cliente" : "operador",
                EsNotaInterna = (f.Interno ?? 0) == 1,
            };
        }).ToList();
    }
}
