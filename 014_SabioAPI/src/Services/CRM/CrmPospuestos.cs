using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// CrmPospuestos: helper de alertas "pospuestas" (snooze) del CRM.
    /// Una alerta pospuesta es una fila de Alertas con Priori == Marca
    /// y su Detall guarda (en JSON, propiedad "T") el numero de ticket.
    /// Nunca se borra al cerrar.
    ///
    /// CerrarDelTicketAsync -> al cerrar el ticket; marca Comple = Completado y
    ///    Leido = 1 (queda como cerrada). Devuelve los usuarios
    ///    a refrescar (Usuario + Propietario).
    /// BorrarDelTicketAsync -> al borrar la tarea. Solo borra la fila
    ///    (la tarea de origen ya no existe). Devuelve los usuarios a refrescar.
    /// </summary>
    internal static class CrmPospuestos
    {
        internal const string Marca = "CRMSNOOZE";
        internal const decimal Completado = 100m;

        /// <summary>
        /// Marca como completadas las alertas pospuestas de este ticket
        /// (Comple = Completado) y las deja leídas (Leido = 1), sin borrarlas.
        /// Devuelve los IdUsuarios a refrescar.
        /// </summary>
        internal static async Task<List<int>> CerrarDelTicketAsync(SabioDbContext.SabioDbContext db, int ticketNumero)
        {
            // Only rows not yet completed are loaded, so closing the same ticket twice returns an
            // empty list the second time. The ticket match runs in memory because the number sits
            // inside the Detall JSON.
            var pospuestas = await db.Alertas
                .Where(a => a.Priori == Marca && (a.Comple ?? 0m) < Completado)
                .ToListAsync();

            // Each matched alert adds both Usuari and Propie, so the list can repeat ids. Two
            // alerts give four entries.
            var afectados = new List<int>();
            foreach (var a in pospuestas.Where(a => TicketDe(a.Detall) == ticketNumero))
            {
                // Changes are only tracked on the context; nothing is saved here, so the caller
                // must save before refreshing the returned users.
                a.Comple = Completado;
                a.Leido = 1;           // queda leida (cerrada)
                afectados.Add((int)a.Usuari);
                afectados.Add((int)a.Propie);
            }
            return afectados;
        }

        /// <summary>
        /// Borra de Alertas las pospuestas de este ticket (propias de la
        /// tarea borrada).
        /// Devuelve los IdUsuarios a refrescar.
        /// </summary>
        internal static async Task<List<int>> BorrarDelTicketAsync(SabioDbContext.SabioDbContext db, int ticketNumero)
        {
            // Completed alerts are loaded too, so deleting the task also removes alerts already
            // closed for that ticket.
            var pospuestas = await db.Alertas
                .Where(a => a.Priori == Marca)
                .ToListAsync();

            var afectados = new List<int>();
            foreach (var a in pospuestas.Where(a => TicketDe(a.Detall) == ticketNumero))
            {
                db.Alertas.Remove(a);
                afectados.Add((int)a.Usuari);
                afectados.Add((int)a.Propie);
            }
            return afectados;
        }

        /// <summary>
        /// Returns 0 for an empty Detall, text that is not JSON, or a missing or non-integer "T".
        /// </summary>
        private static int TicketDe(string detall)
        {
            if (string.IsNullOrWhiteSpace(detall))
                return 0;
            try
            {
                using var doc = JsonDocument.Parse(detall);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("T", out var t)
                    && t.ValueKind == JsonValueKind.Number
                    && t.TryGetInt32(out var n))
                    return n;
            }
            catch (JsonException)
            {
                /* detall no es JSON */
            }
            return 0;
        }
    }
}
