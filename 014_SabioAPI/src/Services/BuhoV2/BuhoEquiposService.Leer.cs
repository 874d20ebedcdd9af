/*
 * Reads the "BUHO " logs for a date range and builds a Datos from them. Each log is tied to a
 * canonical equipment id, and the logs become records sorted by time. A second pass pairs take
 * events with finish or return events by user and order to form episodes. It also collects
 * out-of-stock records and other movements, and keeps only the latest removal time per equipment.
 * The result is passed to LineasAsync before it is returned.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2;

public partial class BuhoEquiposService : BuhoServiceBase, IBuhoEquiposService
{
    private async Task<Datos> LeerAsync(SabioDbContext.SabioDbContext db, DateTime desde, DateTime hasta)
    {
        Dictionary<string, string> unidos = await UnionesAsync(db);

        // Both bounds are cut to midnight, so Fecha is compared against whole days, inclusive at
        // both ends.
        DateTime d = desde.Date, h = hasta.Date;
        const string prefijo = "BUHO ";
        var logs = await db.Logs
            .AsNoTracking()
            .Where(l => l.Winuse != null && l.Winuse.StartsWith(prefijo) && l.Fecha >= d && l.Fecha <= h)
            .Select(l => new { l.Numero, l.Casous, l.Fecha, l.Hora, l.Usuari, l.Pknume, l.Pktext, l.Observ, l.Winnet, l.Winuse })
            .ToListAsync();

        Datos datos = new();
        foreach (var l in logs)
        {
            (string equipo, string tabla)? doc = BuhoEquipoCabecera.DeLogs(l.Winuse, l.Winnet);
            // Logs whose header yields no equipment and table are skipped.
            if (doc == null)
            {
                continue;
            }

            string eq = Canonico(unidos, doc.Value.equipo);
            // For example, Hora " 14:30 " gives the log's day plus 14:30; a null or unparseable
            // Hora falls back to midnight.
            DateTime momento = TimeSpan.TryParse(l.Hora?.Trim(), CultureInfo.InvariantCulture, out TimeSpan hora)
                ? l.Fecha.Date + hora : l.Fecha.Date;
            string casoUso = (l.Casous ?? "").Trim().ToUpperInvariant();

            // Removal logs never become records; only the latest removal moment per equipment is
            // kept.
            if (string.Equals(l.Casous?.Trim(), CasoUsoQuitado, StringComparison.OrdinalIgnoreCase))
            {
                if (!datos.Quitados.TryGetValue(eq, out DateTime quitado) || momento > quitado)
                {
                    datos.Quitados[eq] = momento;
                }
                continue;
            }

            datos.Registros.Add(new Registro(l.Numero, casoUso, momento, l.Usuari, l.Pknume,
                string.IsNullOrWhiteSpace(l.Pktext) ? null : l.Pktext.Trim(), l.Observ, eq, doc.Value.tabla,
                BuhoEquipoCabecera.VersionDeLogs(l.Winuse)));
        }
        // The pairing below relies on this chronological order; Numero breaks ties between logs
        // with the same moment.
        datos.Registros.Sort((a, b) => a.Momento != b.Momento ? a.Momento.CompareTo(b.Momento) : a.Numero.CompareTo(b.Numero));

        DateTime hoy = BuhoEquiposTextos.Ahora.Date;
        Dictionary<(short usuario, int pedido), Episodio> enCurso = new();
        foreach (Registro r in datos.Registros)
        {
            switch (r.Casous)
            {
                case "BUHOTOMADO" when r.Pknume is int pedido:
                    // TryAdd keeps the first open take for a user and order; later takes are
                    // ignored until one is closed.
                    enCurso.TryAdd((r.Usuari, pedido), new Episodio
                    {
                        EquipoId = r.EquipoId, Usuario = r.Usuari, Pedido = pedido,
                        Tomado = r.Momento, Numero = NumeroDe(r.Observ),
                        LineasTomadas = Tomo.Match(r.Observ ?? "") is { Success: true } t
                            ? int.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture) : null,
                    });
                    break;
                case "BUHOPEDIDO" or "BUHODEVUEL" when r.Pknume is int pid:
                    // A finish or return with no open take still produces an episode, with Tomado
                    // left unset.
                    Episodio ep = enCurso.Remove((r.Usuari, pid), out Episodio? previo)
                        ? previo
                        : new Episodio { EquipoId = r.EquipoId, Usuario = r.Usuari, Pedido = pid };
                    ep.EquipoId = r.EquipoId;
                    ep.Hasta = r.Momento;
                    ep.Estado = r.Casous == "BUHOPEDIDO" ? "terminado" : "devuelto";
                    ep.Numero ??= NumeroDe(r.Observ);
                    ep.QuedaAparte = r.Casous == "BUHOPEDIDO" && (r.Observ ?? "").Contains("aparte", StringComparison.OrdinalIgnoreCase);
                    datos.Episodios.Add(ep);
                    break;
                case "BUHOSINSTK":
                    datos.SinStock.Add(r);
                    break;
                default:
                    // Lo demás viaja en el Observ del log.
                    int pos = (r.Observ ?? "").IndexOf("App BuhoPicking: ", StringComparison.Ordinal);
                    if (pos >= 0)
                    {
                        string obs = r.Observ!;
                        // For example, an Observ of "x App BuhoPicking: Movido " gives the tail
                        // "movido".
                        string cola = obs.Substring(pos + "App BuhoPicking: ".Length).Trim().ToLowerInvariant();
                        datos.Movimientos.Add(new Movimiento(r, cola));
                    }
                    break;
            }
        }
        foreach (Episodio ep in enCurso.Values)   // se quedó en la tablet: empezado y sin terminar hoy no es error
        {
            // Only takes reach enCurso, so Tomado is set here; a take started today is still in
            // progress.
            ep.Estado = ep.Tomado?.Date == hoy ? "en-curso" : "sin-terminar";
            datos.Episodios.Add(ep);
        }

        await LineasAsync(db, datos);
        return datos;
    }
}
