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
            await using var cx = ahar.CreateDbContext(alias);
            // The values are copied into locals so the update filter compares plain values rather
            // than reading the row object.
            var numero = fila.Numero;
            var vencim = fila.Vencim;
            var hora = fila.Hora;

            // This conditional update works as a compare-and-set. It only matches while Leido
            // still equals "de", so when several servers race, only one of them changes the row.
            var filas = await cx.Alertas.Where(x => x.Numero == numero && (x.Leido ?? 0) == de && x.Vencim == vencim && x.Hora == hora && x.Priori == Marca)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Leido, a), ct);
            // Success requires exactly one affected row. Zero means another server already moved
            // the state, or the row's date or time no longer match.
            var ok = filas == 1;
            // The publish happens only on the transition out of state 1, and only for the server
            // that won the update.
            if (ok && de == 1)
                AgendaService.Publicar(alias, new[] { fila.Usuari, fila.Propie });
            return ok;
        }

        internal async Task<bool> ReencolarRepetitiva(string alias, SabioDbContext.AlertasModel fila, Payload p, DateTime ahora, CancellationToken ct)
        {
            var q = AgendaService.CopiaPayload(p);
            // The repeat counter goes up by one each time the alert is re-queued.
            q.Ic = p.Ic + 1;
            // Seconds are dropped, so 10:15:42 is stored as 10:15:00.
            q.It = new DateTime(ahora.Year, ahora.Month, ahora.Day, ahora.Hour, ahora.Minute, 0);
            var json = AgendaService.Serializar(q);
            await using var cx = ahar.CreateDbContext(alias);
            var numero = fila.Numero;
            var detall = fila.Detall;
            // The filter requires the old Detall. If another server has already rewritten the
            // payload, this update matches nothing and returns false. Alerts with Comple of 100 or
            // more are never re-queued.
            var filas = await cx.Alertas.Where(a => a.Numero == numero && a.Detall == detall && (a.Comple ?? 0) < 100 && a.Priori == Marca)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.Detall, json), ct);
            return filas == 1;
        }

        public async Task<System.DateTime?> RevisarAsync(string alias, System.DateTime ahoraUtc, CancellationToken ct)
        {
            var ahora = SabioAPI.Services.Cubos.CubosService.AhoraArgentina(ahoraUtc);
            // One-off alerts are loaded only up to 8 days ahead. Repeating alerts (payload
            // containing "Pa") are loaded whatever their Vencim.
            var hasta = ahora.Date.AddDays(8);
            List<SabioDbContext.AlertasModel> filas;
            using (var cx = ahar.CreateDbContext(alias))
            {
                filas = await cx.Alertas.AsNoTracking()
                    .Where(a => a.Priori == Marca && (a.Comple ?? 0) < 100 && a.Vencim != null
                        && (a.Vencim <= hasta || (a.Detall != null && a.Detall.Contains("\"Pa\""))))
                    .ToListAsync(ct);
            }
            bool otras = await AgendaServidores.HayOtrasAsync(ahar, alias, ahaz["Settings:UrlPublicaApi"], ct);
            Dictionary<short, string> duenosWhatsApp = otras
                ? await AgendaServidores.DuenosWhatsAppAsync(ahar, alias, ct)
                : new Dictionary<short, string>();
            System.DateTime? proxima = null;
            var candado = new object();
            // Up to 4 rows are evaluated at once. The lock keeps the running minimum in proxima
            // consistent.
            await Parallel.ForEachAsync(filas, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
                async (fila, token) =>
                {
                    bool repe = fila.Detall != null && fila.Detall.Contains("\"Pa\"");
                    if (repe)
                    {
                        Payload p;
                        try { p = System.Text.Json.JsonSerializer.Deserialize<Payload>(fila.Detall!) ?? new Payload(); }
                        catch { p = new Payload(); }
                        if (!repe || p.Pa == null || p.Pa.Length == 0)
                        {
                            p.Pa = new[] { p.Ag, p.Ap };
                        }
                        // The scan covers today and the next 9 days. The first day that passes
                        // every filter and falls inside the horizon sets the candidate, and the
                        // loop stops there.
                        for (int k = 0; k < 10; k++)
                        {
                            DateTime fechaDia = ahora.Date.AddDays(k);
                            if (!AgendaService.MatchRepetitiva(p, fechaDia)) continue;
                            // For today only, a time that has already passed is skipped.
                            if (k == 0 && p.Hora != null)
                            {
                                if (DateTime.TryParse(p.Hora, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime pIra) && (fechaDia + pIra.TimeOfDay) < ahora) continue;
                            }
                            if (p.Da != null)
                            {
                                if (DateTime.TryParse(p.Da, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime pDesde) && fechaDia.Date < pDesde.Date) continue;
                            }
                            if (p.Dh != null)
                            {
                                if (DateTime.TryParse(p.Dh, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime pHasta) && fechaDia.Date > pHasta.Date) continue;
                            }
                            // The weekday rule applies only when TipoRepe is 3. V is compared with
                            // DayOfWeek, where Sunday is 0.
                            if (p.V != null && fila.TipoRepe == 3)
                            {
                                if (!(int.TryParse(p.V, out int pVx) && pVx == (int)fechaDia.DayOfWeek)) continue;
                            }
                            // When the payload has no time, the row's Hora is used instead.
                            string horaTentativa = string.IsNullOrWhiteSpace(p.Hora)
                                ? fila.Hora.ToString()
                                : DateTime.Parse(p.Hora, System.Globalization.CultureInfo.InvariantCulture).ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                            DateTime disparo;
                            try
                            {
                                disparo = fechaDia.Date + TimeSpan.Parse(horaTentativa, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch
                            {
                                // A time that cannot be parsed skips that day instead of failing
                                // the whole search.
                                continue;
                            }
                            bool ya;
                            using (var cxYa = ahar.CreateDbContext(alias))
                            {
                                // A day counts as done only when the row was generated on that
                                // date and Enviado is 1.
                                bool habiaGen = fila.FechaGen != null && fila.FechaGen.Value.Date == fechaDia.Date;
                                bool estadaCumplida = fila.Enviado == 1;
                                ya = habiaGen && estadaCumplida;
                            }
                            if (ya) continue;
                            // Only firings between now and Horizonte minutes ahead are considered.
                            bool enRango = disparo >= ahora && disparo <= ahora.AddMinutes(AgendaService.Horizonte);
                            if (!enRango) continue;
                            lock (candado) { if (proxima == null || disparo < proxima) proxima = disparo; }
                            break;
                        }
                        return;
                    }
                    {
                        DateTime vencim = fila.Vencim!.Value;
                        TimeSpan hora = fila.Hora is TimeSpan ht ? ht : TimeSpan.Zero;
                        DateTime disparo2 = vencim.Date + hora;
                        // One-off alerts whose moment has already passed are ignored. A null Hora
                        // means midnight.
                        if (disparo2 < ahora) return;
                        lock (candado) { if (proxima == null || disparo2 < proxima) proxima = disparo2; }
                    }
                });
            // The result is null when nothing is due within the window.
            return proxima;
        }

    }
}
