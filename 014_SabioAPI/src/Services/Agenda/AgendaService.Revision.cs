/*
 * Keeps a schedule of alerts carried in Alertas rows whose Priori equals Marca. RevisarAsync loads
 * the pending rows, works out whether another live API shares the data, and hands each row to
 * Procesar in parallel. Processing can then call DispararAhora to flip a row's Leido state, or
 * ReencolarRepetitiva to rewrite a repeating alert's payload. RevisarAsync returns the earliest
 * time reported back through Aplazar.
 */
using System.Text.Json;
using QuataTia;
using SabioDbContext;
using SabioAPI.Services.Cubos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        public async Task<bool> DispararAhora(string alias, SabioDbContext.AlertasModel fila, short de, short a, CancellationToken ct)
        {
            await using var cx = dbFactory.CreateDbContext(alias);
            var numero = fila.Numero;
            var vencim = fila.Vencim;
            var hora = fila.Hora;

            // The filter makes this a compare-and-set. The row changes only if Leido still equals
            // de, with null counted as 0. A caller that finds Leido already changed updates no row
            // and gets false.
            var filas = await cx.Alertas.Where(x => x.Numero == numero && (x.Leido ?? 0) == de && x.Vencim == vencim && x.Hora == hora && x.Priori == Marca)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Leido, a), ct);
            var ok = filas == 1;
            // Publishing happens only for transitions that start from 1. It notifies the row's
            // Usuari and Propie.
            if (ok && de == 1)
                AgendaService.Publicar(alias, new int[] { fila.Usuari, fila.Propie });
            return ok;
        }

        internal async Task<bool> ReencolarRepetitiva(string alias, SabioDbContext.AlertasModel fila, Payload p, DateTime ahora, CancellationToken ct)
        {
            var q = AgendaService.CopiaPayload(p);
            // Ic counts how many times the alert has been requeued. It is set to the current
            // minute with seconds dropped, so 10:42:37 becomes 10:42:00.
            q.Ic = p.Ic + 1;
            q.It = new DateTime(ahora.Year, ahora.Month, ahora.Day, ahora.Hour, ahora.Minute, 0);
            var json = AgendaService.Serializar(q);
            await using var cx = dbFactory.CreateDbContext(alias);
            var numero = fila.Numero;
            var detall = fila.Detall;
            // Matching on the old Detall text means the write fails if the payload was rewritten
            // meanwhile. Rows with Comple of 100 or more are left untouched.
            var filas = await cx.Alertas.Where(a => a.Numero == numero && a.Detall == detall && (a.Comple ?? 0) < 100 && a.Priori == Marca)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.Detall, json), ct);
            return filas == 1;
        }

        public async Task<System.DateTime?> RevisarAsync(string alias, System.DateTime ahoraUtc, CancellationToken ct)
        {
            var ahora = SabioAPI.Services.Cubos.CubosService.AhoraArgentina(ahoraUtc);
            // Alerts are loaded only up to 8 days ahead; those with a deferred notice (payload
            // containing "Pa") are loaded whatever their Vencim.
            var hasta = ahora.Date.AddDays(8);
            List<SabioDbContext.AlertasModel> filas;
            using (var cx = dbFactory.CreateDbContext(alias))
            {
                filas = await cx.Alertas.AsNoTracking()
                    .Where(a => a.Priori == Marca && (a.Comple ?? 0) < 100 && a.Vencim != null
                        && (a.Vencim <= hasta || (a.Detall != null && a.Detall.Contains("\"Pa\""))))
                    .ToListAsync(ct);
            }
            // With no other API, duenosWhatsApp stays empty and DemoraDb returns cuando unchanged.
            bool otras = await AgendaServidores.HayOtrasAsync(dbFactory, alias, configuration["Settings:UrlPublicaApi"], ct);
            Dictionary<short, string> duenosWhatsApp = otras
                ? await AgendaServidores.DuenosWhatsAppAsync(dbFactory, alias, ct)
                : new Dictionary<short, string>();
            // Stays null unless some Procesar call reports a time through Aplazar.
            System.DateTime? proxima = null;
            var candado = new object();
            // A WhatsApp notice whose phone another live API holds waits AgendaServidores.Margen here,
            // so that API sends it first; the reservations keep the two from both sending it.
            DateTime DemoraDb(DateTime cuando, short usuario, bool whatsApp) =>
                otras && whatsApp && duenosWhatsApp.TryGetValue(usuario, out var dueno) && dueno != AgendaServidores.Id
                    ? cuando + AgendaServidores.Margen : cuando;
            // Keeps the earliest time reported, so 10:05 followed by 09:50 leaves 09:50.
            void Aplazar(DateTime cuando) { lock (candado) { if (proxima == null || cuando < proxima) proxima = cuando; } }
            // Up to AvisosALaVez rows are evaluated at once. The lock keeps the running minimum in
            // proxima consistent.
            await Parallel.ForEachAsync(filas, new ParallelOptions { MaxDegreeOfParallelism = AvisosALaVez, CancellationToken = ct },
                async (fila, token) => await Procesar(alias, fila, ahora, hasta, DemoraDb, Aplazar, token));
            return proxima;
        }

    }
}
