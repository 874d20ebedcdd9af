#region Usings
using System.Globalization;
using System.Net;
using System.Text;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.Cubos;
using SabioDbContext;
#endregion

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// La plantilla "Mi día": un mail para vos solo con lo que tenés en la agenda del día y los eventos vencidos, más, si atendés el CRM,
/// los casos que esperan tu respuesta y los que pospusiste.<br/>
/// Arma el mail leyendo la agenda al momento de mandarlo, así que va al día: si le cambiaste el título, borraste algo o marcaste algo como hecho, el resumen lo refleja.<br/>
/// Son avisos para vos: no piden nada de vuelta.
/// </summary>
public sealed class AccionMiDia : IAutomatizacionAccion
{
    private readonly ISabioDbContextFactory dbFactory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;

    public AccionMiDia(ISabioDbContextFactory dbFactory, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        this.dbFactory = dbFactory;
        this.configuration = configuration;
    }

    public string Plantilla => "MIDIA";

    public Task<AutomatizacionPlantillaDTO> CatalogoAsync(string alias, AutomatizacionUsuario usuario) =>
        Task.FromResult(new AutomatizacionPlantillaDTO
        {
            Codigo = Plantilla,
            Nombre = "Mi día",
            Descripcion = "Todas las mañanas te llega lo que tenés en la agenda para hoy y lo que te quedó vencido, con la hora y el link de cada reunión; si atendés el CRM, también los tickets que esperan tu respuesta.",
            Icono = "sunrise",
            Aplica = true,
            EsAviso = true
        });

    public Task<AutomatizacionDescripcion> DescribirAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionUsuario usuario) =>
        Task.FromResult(new AutomatizacionDescripcion(string.IsNullOrWhiteSpace(config.Nombre) ? "Mi día" : config.Nombre.Trim(),
            "Tus eventos de hoy y los vencidos", null, null));

    public async Task<AutomatizacionArmado> ArmarAsync(string alias, AutomatizacionConfigDTO config, DateTime turno, bool prueba, CancellationToken ct)
    {
        var hoy = turno.Date;
        var manana = hoy.AddDays(1);
        // This covers a missing creator, a value of zero or less, and a value too large for a
        // short. Any of these fails the build before the cast below, because the agenda owner is
        // stored as a short.
        if (config.CreadoPor is not > 0 or > short.MaxValue)
            return AutomatizacionArmado.Falla("No se sabe de quién es la agenda.", true);
        var u = (short)config.CreadoPor;

        //  Los eventos de la agenda sin completar que vencen hasta hoy.
        using var db = dbFactory.CreateDbContext(alias);

        // An event counts as done at Comple 100, and a null Comple counts as 0. Anything due
        // before tomorrow is included, so overdue items from earlier days come in too.
        var eventos = await db.Alertas.AsNoTracking().Where(a => a.Usuari == u && a.Priori == "AGENDA" && (a.Comple ?? 0) < 100 && a.Vencim != null && a.Vencim < manana).ToListAsync(ct);
        var items = eventos.Select(f =>
        {
            // An event with no time is placed at midnight, so it sorts first within its day.
            var cuando = (f.Vencim!.Value).Date + (f.Hora ?? TimeSpan.Zero);
            return (Fila: f, Cuando: cuando, Payload: AgendaService.LeerPayload(f.Detall));
        }).Where(x => x.Payload is not null).OrderBy(x => x.Cuando).ToList();

        var vencidos = items.Where(x => x.Cuando.Date < hoy).ToList();
        var deHoy = items.Where(x => x.Cuando.Date == hoy).ToList();

        //  Los tickets, pospuestos incluidos, solo en la base del canal del CRM.
        var tickets = TicketsDelDia.Vacio;
        // Tickets are only read for the alias of the CRM channel. Any other alias keeps the empty
        // value.
        if (CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
            try
            {
                // A failure here is logged and the email is sent without tickets. Cancellation is
                // still passed on to the caller.
                tickets = await TicketsDelDiaAsync(db, u, hoy, manana, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                //  El resumen de la agenda sale igual si la tabla del CRM tiene un incidente.
                MyLogger.logger.Warning(ex, "Mi día: no se pudieron leer los tickets de {Alias}", alias);
            }

        var sb = new StringBuilder("<div style='font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:640px;'>");
        if (prueba)
            sb.Append("<p style='padding:8px 10px;background:#fff7e0;border:1px solid #f0d58a;border-radius:6px;'>Esto es una <strong>prueba</strong> del envío.</p>");
        if (!string.IsNullOrWhiteSpace(config.Mensaje))
            sb.Append("<p>").Append(Ht(config.Mensaje).Replace("\n", "<br/>")).Append("</p>");

        sb.Append("<h2 style='font-size:18px;margin:0 0 12px;'>")
            .Append(Ht(char.ToUpper(hoy.ToString("dddd d 'de' MMMM", Ar)[0]) + hoy.ToString("dddd d 'de' MMMM", Ar)[1..]))
            .Append("</h2>");

        //  Líneas por evento; en el atrasado marca el día en el que quedó colgado.
        void Bloque(string titulo, string color, List<(SabioDbContext.AlertasModel Fila, DateTime Cuando, AgendaService.Payload Payload)> lista, bool conDia)
        {
            if (lista.Count == 0) return;
            sb.Append($"<p style='margin:14px 0 6px;font-size:11px;font-weight:700;letter-spacing:.06em;text-transform:uppercase;color:{color};'>")
                .Append(Ht(titulo)).Append($" ({lista.Count})</p>");
            sb.Append("<table style='border-collapse:collapse;width:100%;'>");
            foreach (var (f, cuando, p) in lista)
            {
                // The link is trimmed and shown only if it is valid. Any other value leaves the
                // event without a link.
                var link = AgendaReglas.LinkValido(p.W) ? p.W!.Trim() : null;
                sb.Append("<tr><td style='padding:6px 10px 6px 0;vertical-align:top;white-space:nowrap;font-weight:700;color:#4b5563;'>")
                    .Append(Ht(conDia ? cuando.ToString("dd/MM HH:mm", Ar) : cuando.ToString("HH:mm", Ar)))
                    .Append("</td><td style='padding:6px 0;border-bottom:1px solid #f1f5f9;'>")
                    .Append("<strong>").Append(Ht(f.Asunto?.Trim())).Append("</strong>");
                if (link is not null)
                {
                    sb.Append(" · <a href='").Append(Ht(link)).Append("' style='color:#4f46e5;'>");
                    var reunion = AgendaReglas.Reunion(link);
                    sb.Append(Ht(reunion is not null ? "Unirse a " + reunion : "Abrir el link")).Append("</a>");
                }
                if (!string.IsNullOrWhiteSpace(p.N))
                {
                    var notas = AgendaNotas.Plano(p.N).Replace('\n', ' ');
                    // Notes are flattened to a single line and cut to 160 characters plus an
                    // ellipsis.
                    sb.Append("<div style='font-size:12px;color:#6b7280;margin-top:2px;'>").Append(Ht(notas.Length > 160 ? notas[..160] + "…" : notas)).Append("</div>");
                }
                sb.Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        Bloque("Vencidos", "#dc2626", vencidos, conDia: true);
        Bloque("Para hoy", "#4f46e5", deHoy, conDia: false);

        //  Reuniones que se pisan: solo entre las de hoy, según la duración de cada una (30 minutos si no la tiene).
        var pisadas = new List<string>();
        for (var i = 0; i < deHoy.Count; i++)
        {
            // A duration of zero or less counts as 30 minutes. Otherwise a meeting with no
            // duration would never clash with anything that starts after it.
            var finI = deHoy[i].Cuando.AddMinutes(deHoy[i].Payload.Du > 0 ? deHoy[i].Payload.Du : 30);
            // deHoy is ordered by start time, so the inner loop stops at the first meeting that
            // starts at or after the end of meeting i. A meeting at 10:00 lasting 30 minutes
            // clashes with one at 10:15 but not with one at 10:30.
            for (var j = i + 1; j < deHoy.Count && deHoy[j].Cuando < finI; j++)
                pisadas.Add($"«{deHoy[i].Fila.Asunto?.Trim()}» y «{deHoy[j].Fila.Asunto?.Trim()}» a las {deHoy[j].Cuando:HH:mm}");
        }
        if (pisadas.Count > 0)
        {
            sb.Append("<p style='margin:14px 0 6px;font-size:11px;font-weight:700;letter-spacing:.06em;text-transform:uppercase;color:#d97706;'>Se pisan (")
                .Append(pisadas.Count).Append(")</p><ul style='margin:0;padding-left:18px;'>");
            // The heading shows the full number of clashes, but only the first five are listed in
            // the email.
            foreach (var p in pisadas.Take(5))
                sb.Append("<li>").Append(Ht(p)).Append("</li>");
            sb.Append("</ul>");
        }

        //  Los tickets: primero los que esperan respuesta, después los pospuestos que vuelven hoy o ya vencieron.
        if (tickets.SinResponder.Count > 0 || tickets.Pospuestos.Count > 0)
        {
            sb.Append("<p style='margin:14px 0 6px;font-size:11px;font-weight:700;letter-spacing:.06em;text-transform:uppercase;color:#0d9488;'>CRM</p>");
            sb.Append("<table style='border-collapse:collapse;width:100%;'>");
            foreach (var (numero, asunto, desde) in tickets.SinResponder)
                sb.Append("<tr><td style='padding:6px 10px 6px 0;vertical-align:top;white-space:nowrap;font-weight:700;color:#4b5563;'>#").Append(numero).Append("</td>")
                  .Append("<td style='padding:6px 0;border-bottom:1px solid #f1f5f9;'><strong>").Append(Ht(asunto)).Append("</strong>")
                  .Append("<div style='font-size:12px;color:#6b7280;margin-top:2px;'>Espera tu respuesta desde el ").Append(Ht(desde.ToString("dd/MM HH:mm", Ar))).Append("</div></td></tr>");
            foreach (var (numero, asunto, al) in tickets.Pospuestos)
                sb.Append("<tr><td style='padding:6px 10px 6px 0;vertical-align:top;white-space:nowrap;font-weight:700;color:#4b5563;'>").Append(Ht(al.ToString("HH:mm", Ar))).Append("</td>")
                  .Append("<td style='padding:6px 0;border-bottom:1px solid #f1f5f9;'><strong>").Append(Ht(asunto)).Append("</strong>")
                  .Append("<div style='font-size:12px;color:#6b7280;margin-top:2px;'>").Append(al.Date < hoy ? "Pospuesto: ya venció" : "Pospuesto: vuelve hoy").Append("</div></td></tr>");
            sb.Append("</table>");
        }

        // This condition is repeated in SinNovedades. Both must change together, so that the
        // "nothing for today" text matches the flag.
        if (items.Count == 0 && tickets.SinResponder.Count == 0 && tickets.Pospuestos.Count == 0)
            sb.Append("<p style='color:#6b7280;'>No tenés nada anotado para hoy ni vencido. ¡Buen día!</p>");

        sb.Append("<p style='margin:16px 0 0;font-size:12px;color:#6b7280;'>Marcalos como hechos o posponelos desde la Agenda del portal.</p></div>");

        //  En el asunto pesan lo de hoy y lo vencido; los tickets se nombran aparte y solo si hay.
        var prefijo = prueba ? "[Prueba] " : string.Empty;
        // A custom subject replaces the whole summary, but the test prefix is still added. For
        // example, 3 events today, 1 overdue and 2 waiting tickets give "Tu día: 3 para hoy y 1
        // vencido, 2 tickets sin responder".
        var resumen = !string.IsNullOrWhiteSpace(config.Asunto)
            ? config.Asunto.Trim()
            : $"Tu día: {deHoy.Count} para hoy" + (vencidos.Count > 0 ? $" y {vencidos.Count} vencido{(vencidos.Count == 1 ? string.Empty : "s")}" : string.Empty)
                + (tickets.SinResponder.Count > 0 ? $", {tickets.SinResponder.Count} ticket{(tickets.SinResponder.Count == 1 ? string.Empty : "s")} sin responder" : string.Empty);

        return new AutomatizacionArmado
        {
            Asunto = prefijo + resumen,
            Html = sb.ToString(),
            SinNovedades = items.Count == 0 && tickets.SinResponder.Count == 0 && tickets.Pospuestos.Count == 0
        };
    }

    /// <summary>
    /// Los tickets del agente del CRM: los abiertos cuyo último movimiento no interno quedó del lado del canal, que esperan su respuesta,
    /// y los "Responder pospuesto" de su agenda que vuelven hoy o ya vencieron.
    /// </summary>
    private async Task<TicketsDelDia> TicketsDelDiaAsync(SabioDbContext.SabioDbContext db, short usuario, DateTime hoy, DateTime manana, CancellationToken ct)
    {
        //  Los pospuestos se guardan en la agenda del usuario, sin completar y con vencimiento hasta hoy.
        var recordatorios = await db.Alertas.AsNoTracking()
            .Where(a => a.Usuari == usuario && a.Priori == "CRMSNOOZE" && (a.Comple ?? 0) < 100 && a.Vencim != null && a.Vencim < manana)
            .Select(a => new { a.Numero, a.Asunto, a.Vencim, a.Hora })
            .ToListAsync(ct);
        var pospuestos = recordatorios
            .Select(a => (a.Numero, a.Asunto?.Trim() ?? "Ticket pospuesto", a.Vencim!.Value.Date + (a.Hora ?? TimeSpan.Zero)))
            .OrderBy(x => x.Item3)
            .ToList();

        //  El número del agente en el CRM (Crm_Agentes también lleva el usuario del portal): sin él quedan solo los pospuestos.
        var agente = await db.Crm_Agentes.AsNoTracking().Where(a => a.Usuario == usuario).Select(a => (int?)a.Numero).FirstOrDefaultAsync(ct);
        // A user who is not an agent still gets their postponed tickets, but gets no tickets
        // waiting for a reply.
        if (agente is null) return new TicketsDelDia([], pospuestos);

        var estados = await db.Crm_Estados.AsNoTracking().Select(e => new { e.Numero, e.Nombre }).ToListAsync(ct);
        var cerrados = estados
            .Where(e => (e.Nombre ?? string.Empty).Trim().ToLowerInvariant() is "finalizado" or "cancelado" or "invalidado")
            .Select(e => e.Numero).ToList();
        var agenteCanal = int.TryParse(configuration["Settings:SabioIA:WhatsApp:AgenteIAId"], out var configurado) ? configurado : 1111;

        var sinResponder = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Agente == agente && !cerrados.Contains(r.Estado))
            .Select(r => new
            {
                r.Numero,
                r.Titulo,
                UltimoAgente = db.Crm_Mov_Relaciones.Where(m => m.Relacion == r.Numero && (m.Interno ?? 0) == 0).OrderByDescending(m => m.Numero).Select(m => m.Agente).FirstOrDefault(),
                UltimaFecha = db.Crm_Mov_Relaciones.Where(m => m.Relacion == r.Numero && (m.Interno ?? 0) == 0).OrderByDescending(m => m.Numero).Select(m => m.Fechahora).FirstOrDefault()
            })
            .ToListAsync(ct);
        var casos = sinResponder
            .Where(t => t.UltimoAgente == agenteCanal)
            .OrderBy(t => t.UltimaFecha)
            .Select(t => (Numero: t.Numero, Asunto: t.Titulo?.Trim() ?? $"Ticket #{t.Numero}", Desde: t.UltimaFecha ?? hoy))
            .Take(15)
            .ToList();

        return new TicketsDelDia(casos, pospuestos);
    }

    /// <summary>Los dos tipos de ticket del día: los que esperan tu respuesta y los pospuestos para hoy o vencidos.</summary>
    private sealed record TicketsDelDia(List<(int Numero, string Asunto, DateTime Desde)> SinResponder, List<ValueTuple<int, string, DateTime>> Pospuestos)
    {
        public static readonly TicketsDelDia Vacio = new([], []);
    }

    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
    /// <summary>
    /// Every piece of text that goes into the HTML passes through here. Null becomes an empty
    /// string.
    /// </summary>
    internal static string Ht(string? t) => WebUtility.HtmlEncode(t ?? string.Empty);
}
