/*
 * For the signed-in user's company, builds the current agent's follow-up list. If follow-up is
 * enabled, it takes the agent's tickets whose state is not a closing state, and skips tickets that
 * have a pending reminder. It then loads their timestamped movements in batches and keeps the
 * latest ones for each ticket. These are enriched with WhatsApp quote, reaction and read data,
 * tagged by author, and passed to CrmSeguimientoReglas.Evaluar, which decides whether the ticket
 * appears. The result is sorted by priority number, then by Desde.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public sealed class CrmSeguimiento : ServiceErrorBase, ICrmSeguimiento
{
    private readonly IHttpContextAccessor _http;
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ICRMTicketsService _tickets;
    private readonly ICrmRecordatoriosService _recordatorios;
    private readonly ICrmServicioConfig _servicio;
    private readonly ICrmMediaStorageService _media;

    // Solo el último tramo de la conversación: lo que el agente necesita para ponerse al día.
    private const int MovimientosPorTicket = 16;
    /// <summary>
    /// Limits how many ticket numbers go into each movement query. For example, 2500 tickets become
    /// three queries of 1000, 1000 and 500.
    /// </summary>
    private const int Tanda = 1000;

    public CrmSeguimiento(
        IHttpContextAccessor http,
        ISabioDbContextFactory dbFactory,
        ICRMTicketsService tickets,
        ICrmRecordatoriosService recordatorios,
        ICrmServicioConfig servicio,
        ICrmMediaStorageService media)
    {
        _http = http;
        _dbFactory = dbFactory;
        _tickets = tickets;
        _recordatorios = recordatorios;
        _servicio = servicio;
        _media = media;
    }

    /// <summary>
    /// Los tickets abiertos del agente actual que necesitan algo (ver <see cref="CrmSeguimientoReglas"/>),
    /// sin los que tiene pospuestos; los más urgentes primero.
    /// </summary>
    public async Task<List<CrmSeguimientoDTO>> ObtenerMiasAsync(CancellationToken ct = default)
    {
        var resultado = new List<CrmSeguimientoDTO>();
        var alias = _http.HttpContext?.User.GetAlias();
        // A missing alias, follow-up turned off, or no current agent all return an empty list
        // rather than an error.
        if (string.IsNullOrEmpty(alias)) return resultado;
        var config = _servicio.Leer(alias);
        if (!config.Seguimiento) return resultado;
        var agente = await _tickets.ValidarAgenteActualAsync();
        if (agente is null) return resultado;
        // A ticket with a pending reminder of the current user counts as postponed and is left
        // out.
        var pospuestos = (await _recordatorios.ObtenerMisPendientesAsync()).Select(r => r.TicketNumero).ToHashSet();
        // A movement whose Agente equals this id is treated as written by the contact.
        var agenteCanal = _tickets.ObtenerAgenteCanalWhatsAppId();

        using var db = _dbFactory.CreateDbContext(alias);
        var estados = await db.Crm_Estados.AsNoTracking().Select(e => new { e.Numero, e.Nombre }).ToListAsync(ct);
        // Closing states are decided in memory by the config from number and name, then passed
        // into the ticket query as a list.
        var cerrados = estados.Where(e => config.EsCierre(e.Numero, e.Nombre)).Select(e => e.Numero).ToList();
        // The left join keeps tickets that have no account; their contact becomes an empty string
        // further down. The postponed filter runs in memory after the query.
        var tickets = (await (from r in db.Crm_Relaciones.AsNoTracking()
                              join c in db.Cuentas.AsNoTracking() on r.Cuenta equals c.Numint into cs
                              from c in cs.DefaultIfEmpty()
                              where r.Agente == agente.AgenteNumero && !cerrados.Contains(r.Estado)
                              select new { r.Numero, r.Titulo, r.Prioridad, Contacto = c == null ? null : c.Nombre })
            .ToListAsync(ct)).Where(t => !pospuestos.Contains(t.Numero)).ToList();

        // A single timestamp is used for every ticket, so the evaluation and FueraDePlazo all
        // measure against the same moment.
        var ahora = DateTime.Now;
        foreach (var tanda in tickets.Chunk(Tanda))
        {
            var numeros = tanda.Select(t => t.Numero).ToList();
            // The inner join drops movements that have no detail row and gives one row per detail.
            // Movements without a date are excluded.
            var movs = await (from m in db.Crm_Mov_Relaciones.AsNoTracking()
                              join d in db.Crm_Det_Mov_Relaciones.AsNoTracking() on m.Numero equals d.Movrelacion
                              where numeros.Contains(m.Relacion) && m.Fechahora != null
                              select new { m.Relacion, Fecha = m.Fechahora!.Value, m.Agente, m.Interno, Detalle = d.Numero, d.Texto })
                .ToListAsync(ct);
            foreach (var t in tanda)
            {
                // Sorting by detail number keeps rows with the same timestamp in a stable order.
                // With 40 rows, only rows 25 to 40 are kept.
                var ultimos = movs.Where(m => m.Relacion == t.Numero).OrderBy(m => m.Fecha).ThenBy(m => m.Detalle)
                    .TakeLast(MovimientosPorTicket).ToList();
                // A ticket with no dated movements never appears in the list.
                if (ultimos.Count == 0) continue;
                var citas = _media.LeerCitasWhatsApp(alias, ultimos.Select(m => m.Detalle));
                var wamids = citas.Values.Select(c => c.Wamid).Where(w => !string.IsNullOrEmpty(w)).Cast<string>().ToList();
                // The status lookup is skipped when no quote carries a message id.
                var estadosMsj = wamids.Count == 0 ? new Dictionary<string, EstadoMensajeCrm>() : _media.LeerEstadosMensajes(alias, wamids);
                var pasos = ultimos.Select(m =>
                {
                    citas.TryGetValue(m.Detalle, out var cita);
                    var estado = cita.Wamid != null ? estadosMsj.GetValueOrDefault(cita.Wamid) : null;
                    // Internal movements are notes. Otherwise the channel agent means the contact,
                    // and anyone else means our side.
                    var quien = m.Interno == 1 ? CrmSeguimientoReglas.Autor.Nota
                        : m.Agente == agenteCanal ? CrmSeguimientoReglas.Autor.Contacto : CrmSeguimientoReglas.Autor.Nuestro;
                    // The displayed text comes from the quote and falls back to the raw text. A
                    // message counts as read only when its status is "leido", ignoring case.
                    return new CrmSeguimientoReglas.Paso(m.Fecha, quien, cita.TextoDe(m.Texto ?? string.Empty) ?? m.Texto ?? string.Empty, m.Texto ?? string.Empty,
                        estado?.Reaccion ?? string.Empty, string.Equals(estado?.Estado, "leido", StringComparison.OrdinalIgnoreCase));
                }).ToList();
                var prioridad = config.Prioridad(t.Prioridad);
                // The last argument tells the rules whether any of the kept steps was written by
                // our side.
                var item = CrmSeguimientoReglas.Evaluar(pasos, ahora, prioridad, config,
                    pasos.Any(p => p.Quien == CrmSeguimientoReglas.Autor.Nuestro));
                // A null result means the ticket needs nothing right now.
                if (item == null) continue;
                item.TicketNumero = t.Numero;
                item.Titulo = (t.Titulo ?? string.Empty).Trim();
                item.Contacto = (t.Contacto ?? string.Empty).Trim();
                item.Prioridad = prioridad.Numero;
                // With a target of 30 minutes and Desde 45 minutes ago, the ticket is past its
                // deadline. A target of 0 never marks it.
                item.FueraDePlazo = item.MinutosObjetivo > 0 && (ahora - item.Desde).TotalMinutes > item.MinutosObjetivo;
                resultado.Add(item);
            }
        }

        // Lower priority numbers come first, and older Desde values come first within the same
        // priority.
        return resultado.OrderBy(r => r.Prioridad).ThenBy(r => r.Desde).ToList();
    }
}
