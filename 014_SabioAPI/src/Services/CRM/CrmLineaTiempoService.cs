using System.Linq.Expressions;
using Comunes.Models.Cuentas;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Agenda.Mail;
using SabioAPI.Services.Domain;

namespace SabioAPI.Services.CRM;

// Línea de tiempo de ACTIVIDAD de una cuenta en el CRM.
// NO se persiste nada: se arma al pedirla a partir de la misma base de datos
// (tickets de servicio) y de lo que vive en otro lado (movimientos de la cuenta
// corriente, eventos en la agenda, mails conectados).
public class CrmLineaTiempoService : ServiceErrorBase, ICrmLineaTiempoService
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly IAgendaService _agenda;
    private readonly IAgendaMailService _mail;
    private readonly ICuentasCorrientesService _cuentasCorrientes;
    private readonly ICrmServicioConfig _servicio;

    // CCT_EMPRESA cuando el registro no dice con quién, igual que en los tickets.
    private const int EmpresaIndefinida = 9999;

    // Lo que se trae de cada origen.
    private const int TopeMails = 20;
    private const int TopeComprobantes = 15;
    private const int TopeTickets = 40;
    // Se manda la disyunción de las direcciones de mail del cliente a la búsqueda
    // de la agenda, y el tope es por no armar una consulta gigante si alguien cargó muchas.
    private const int TopeDirecciones = 6;

    public CrmLineaTiempoService(
        ISabioDbContextFactory dbFactory,
        IAgendaService agenda,
        IAgendaMailService mail,
        ICuentasCorrientesService cuentasCorrientes,
        ICrmServicioConfig servicio)
    {
        _dbFactory = dbFactory;
        _agenda = agenda;
        _mail = mail;
        _cuentasCorrientes = cuentasCorrientes;
        _servicio = servicio;
    }

    public async Task<CrmLineaTiempoDTO> ObtenerAsync(string alias, int cuenta, int dias, CancellationToken ct = default)
    {
        // The range is forced into 7 to 730 days. For example, 1 becomes 7 and 1000 becomes 730.
        // desde is local midnight that many days back.
        dias = Math.Clamp(dias, 7, 730);
        var desde = DateTime.Today.AddDays(-dias);
        var config = _servicio.Leer(alias);

        await using var db = _dbFactory.CreateDbContext(alias);

        // En Sabio las subcuentas de una empresa guardan el número de la empresa en
        // ccc_empresa, no el suyo: la clave del CRM es la empresa, y sobre ella cae
        // el historial. Sin este paso, los tickets de las subcuentas no aparecen.
        var empresa = await db.Crm_Contactos
            .AsNoTracking()
            .Where(c => c.Contacto == cuenta && c.Cuenta != cuenta && c.Cuenta != EmpresaIndefinida)
            .Select(c => (int?)c.Cuenta)
            .FirstOrDefaultAsync(ct) ?? cuenta;

        // Se busca por todos los números que comparten la empresa, más la empresa y
        // la propia cuenta pedida.
        var numerosEmpresa = await db.Crm_Contactos
            .AsNoTracking()
            .Where(c => c.Cuenta == empresa)
            .Select(c => c.Contacto)
            .Distinct()
            .Take(200)
            .ToListAsync(ct);
        // Distinct keeps the empresa and the requested cuenta from being counted twice when they
        // are already among the contactos.
        var numeros = numerosEmpresa.Append(empresa).Append(cuenta).Distinct().ToList();
        var cuentas = await db.Cuentas
            .AsNoTracking()
            .Where(c => numeros.Contains(c.Numint))
            .Select(c => new { c.Numint, c.Nombre, c.Mail, c.Tipo })
            .ToListAsync(ct);
        var ficha = cuentas.FirstOrDefault(c => c.Numint == empresa);

        // When the empresa has no row in Cuentas, the name falls back to "Cuenta {empresa}", so
        // the result never has an empty name.
        var dto = new CrmLineaTiempoDTO { Cuenta = empresa, Nombre = ficha?.Nombre?.Trim() ?? $"Cuenta {empresa}" };

        await AgregarTicketsAsync(db, numeros, desde, config, dto, ct);
        // Las direcciones de mail de las cuentas van a buscar los mails aunque
        // no estén asociados a su ficha.
        var direcciones = cuentas
            .SelectMany(c => (c.Mail ?? string.Empty).Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(m => m.Contains('@'))
            .Select(m => m.ToLowerInvariant())
            .Distinct()
            .Take(TopeDirecciones)
            .ToList();
        await AgregarMailsAsync(direcciones, desde, dto, ct);
        await AgregarEventosAsync(empresa, dto, ct);

        // La CtaCte está restringida en Sabio (no todos los usuarios la ven): si no
        // se puede, la línea de tiempo igual se muestra sin esa parte.
        if (ficha?.Tipo == 1)
            await AgregarComprobantesAsync(db, empresa, desde, dto, ct);

        // The sources arrive in different orders, so everything is sorted together at the end,
        // newest first. Future agenda events end up at the top.
        dto.Items = dto.Items.OrderByDescending(i => i.Fecha).ToList();
        return dto;
    }

    private sealed record NotaTicket(int Relacion, string Texto);

    private static async Task AgregarTicketsAsync(SabioDbContext.SabioDbContext db, List<int> cuentas, DateTime desde, CrmServicioConfigDTO config, CrmLineaTiempoDTO dto, CancellationToken ct)
    {
        // Both lookups are loaded whole into memory. ToDictionary throws if two rows share a
        // Numero.
        var estados = (await db.Crm_Estados.AsNoTracking()
                .Select(e => new { e.Numero, e.Nombre })
                .ToListAsync(ct))
            .ToDictionary(e => e.Numero, e => (e.Nombre ?? string.Empty).Trim());
        var motivos = (await db.Crm_Motivos.AsNoTracking()
                .Select(m => new { m.Numero, m.Nombre })
                .ToListAsync(ct))
            .ToDictionary(m => m.Numero, m => (m.Nombre ?? string.Empty).Trim());

        var tickets = await db.Crm_Relaciones
            .AsNoTracking()
            .Where(r => cuentas.Contains(r.Cuenta))
            .Select(r => new
            {
                r.Numero,
                r.Titulo,
                r.Canal,
                r.Estado,
                r.Motivo,
                Alta = db.Crm_Mov_Relaciones.Where(m => m.Relacion == r.Numero).Min(m => m.Fechahora),
                Ultimo = db.Crm_Mov_Relaciones.Where(m => m.Relacion == r.Numero).Max(m => m.Fechahora),
            })
            .OrderByDescending(t => t.Numero)
            .Take(TopeTickets)
            .ToListAsync(ct);

        // These two counters run over all fetched tickets (at most TopeTickets, newest numbers
        // first), not only those in the requested range. So they can differ from what the timeline
        // shows.
        dto.TicketsAbiertos = tickets.Count(t => !config.EsCierre(t.Estado, estados.GetValueOrDefault(t.Estado)));
        dto.TicketsUltimos90Dias = tickets.Count(t => t.Alta is { } a && a >= DateTime.Today.AddDays(-90));

        // A ticket counts as in range when its last movement is on or after desde, even if it was
        // opened earlier. Its opening item is then skipped, but its closing item can still appear.
        var enRango = tickets.Where(t => t.Ultimo is { } u && u >= desde).ToList();
        var numeros = enRango.Select(t => t.Numero).ToList();

        // Resumen y encuesta de cierre viven como notas internas del ticket,
        // marcadas por un prefijo en el texto; se cargan en una sola consulta.
        var resumenes = numeros.Count == 0
            ? new List<NotaTicket>()
            : await db.Crm_Mov_Relaciones
                .AsNoTracking()
                .Join(db.Crm_Det_Mov_Relaciones.AsNoTracking(),
                      m => m.Numero, d => d.Movrelacion,
                      (m, d) => new { m, d })
                .Where(x => numeros.Contains(x.m.Relacion)
                            && x.m.Interno == 1
                            && x.d.Texto != null
                            && (EF.Functions.Like(x.d.Texto, "[Resumen] %")
                                || EF.Functions.Like(x.d.Texto, "[Encuesta] %")))
                .OrderByDescending(x => x.m.Numero)
                .Select(x => new NotaTicket(x.m.Relacion, x.d.Texto!))
                .ToListAsync(ct);

        foreach (var t in enRango)
        {
            var titulo = (t.Titulo ?? string.Empty).Trim();
            var clave = CrmCanalClave.DeTicket(t.Canal, titulo);
            // Tickets whose channel key is "manual" are shown as "CRM"; every other key uses its
            // display name.
            var canal = clave == "manual" ? "CRM" : CrmCanalClave.Nombre(clave);
            // Alta is the earliest movement of the ticket. With no movements it is null, and the
            // ticket produces no opening item.
            if (t.Alta is { } alta && alta >= desde)
                dto.Items.Add(new CrmLineaTiempoItemDTO
                {
                    Fecha = alta,
                    Tipo = "ticket",
                    Titulo = $"Ticket #{t.Numero}: {titulo}",
                    Detalle = motivos.TryGetValue(t.Motivo, out var motivo) && !string.IsNullOrEmpty(motivo)
                        ? $"Motivo: {motivo}"
                        : null,
                    Canal = canal,
                    Ticket = t.Numero,
                });

            var nombreEstado = estados.GetValueOrDefault(t.Estado);
            // A closing item needs a last movement date. A ticket with no movements has Ultimo
            // null and gets no closing item, even if its state counts as closed.
            if (config.EsCierre(t.Estado, nombreEstado) && t.Ultimo is { } ultimo)
            {
                // The notes are sorted by movement number descending, so FirstOrDefault picks the
                // newest summary and newest survey of each ticket.
                var resumen = resumenes.FirstOrDefault(n => n.Relacion == t.Numero && n.Texto.StartsWith("[Resumen] ", StringComparison.Ordinal))?.Texto;
                var encuesta = resumenes.FirstOrDefault(n => n.Relacion == t.Numero && n.Texto.StartsWith("[Encuesta] ", StringComparison.Ordinal))?.Texto;
                var detalleCierre = string.Join("\n", new[]
                {
                    resumen is null ? null : resumen["[Resumen] ".Length..].Trim(),
                    encuesta is null ? null : $"Encuesta: {encuesta["[Encuesta] ".Length..].Trim()}",
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
                dto.Items.Add(new CrmLineaTiempoItemDTO
                {
                    Fecha = ultimo,
                    Tipo = "cierre",
                    Titulo = $"Ticket #{t.Numero} {(nombreEstado ?? "cerrado").ToLowerInvariant()}",
                    Detalle = string.IsNullOrWhiteSpace(detalleCierre) ? null : detalleCierre,
                    Canal = canal,
                    Ticket = t.Numero,
                });
            }
        }
    }

    private async Task AgregarMailsAsync(List<string> direcciones, DateTime desde, CrmLineaTiempoDTO dto, CancellationToken ct)
    {
        // With no usable address there is nothing to search, and no notice is added.
        if (direcciones.Count == 0) return;
        try
        {
            // La búsqueda en la agenda es KQL: una disyunción por participante, en
            // todos los buzones.
            var consulta = string.Join(" OR ", direcciones.Select(d => $"participants:{d}"));
            // "*" as the first argument searches every mailbox, as the comment above describes.
            var res = await _mail.BuscarKqlAsync("*", consulta, ct);
            if (!res.Success)
            {
                dto.Avisos.Add("No se pudieron leer los mails (¿el mail está conectado en la Agenda?).");
                return;
            }

            // Messages are filtered by date before the TopeMails cap. Which 20 are kept therefore
            // depends on the order BuscarKqlAsync returns them.
            foreach (var m in res.Mensajes.Where(m => m.Fecha >= desde).Take(TopeMails))
                dto.Items.Add(new CrmLineaTiempoItemDTO
                {
                    Fecha = m.Fecha.Kind == DateTimeKind.Utc ? m.Fecha.ToLocalTime() : m.Fecha,
                    Tipo = "mail",
                    Titulo = string.IsNullOrWhiteSpace(m.Asunto) ? "(sin asunto)" : m.Asunto.Trim(),
                    Detalle = !string.IsNullOrWhiteSpace(m.Vista)
                        ? $"{m.De?.Nombre ?? m.De?.Direccion}: {m.Vista}"
                        : m.De?.Nombre ?? m.De?.Direccion,
                    Canal = "Mail",
                    MailId = m.Id,
                    Buzon = m.Buzon,
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "CRM: la línea de tiempo no pudo leer los mails");
            dto.Avisos.Add("No se pudieron leer los mails.");
        }
    }

    private async Task AgregarEventosAsync(int empresa, CrmLineaTiempoDTO dto, CancellationToken ct)
    {
        // Todos los eventos, pasados y futuros: el historial son los que pasaron,
        // pero si quedó algo agendado también es contexto, no se descarta.
        var res = await _agenda.EventosDeClienteAsync(empresa, ct);
        // Unlike mails and the current account, an exception here is not caught and makes the
        // whole request fail. Only Success == false becomes a notice.
        if (!res.Success)
        {
            dto.Avisos.Add("No se pudieron leer los eventos de la agenda.");
            return;
        }

        foreach (var e in res.Eventos)
            dto.Items.Add(new CrmLineaTiempoItemDTO
            {
                Fecha = e.FechaHora,
                Tipo = "evento",
                Titulo = e.Titulo,
                Detalle = string.Join(" · ", new[] { e.ParaNombre, e.Hecho ? "hecho" : null }
                    .Where(x => !string.IsNullOrWhiteSpace(x))),
                Canal = "Agenda",
                Evento = e.Numero,
            });
    }

    private async Task AgregarComprobantesAsync(SabioDbContext.SabioDbContext db, int empresa, DateTime desde, CrmLineaTiempoDTO dto, CancellationToken ct)
    {
        // Any exception, including cancellation, turns into a notice here, so the timeline still
        // comes back without this part.
        try
        {
            // Sin ver la cuenta corriente, ni se consulta.
            if (!await _mail.PuedeVerCuentasAsync(ct)) return;

            // Only real movements are requested, without compensations or budgets, from desde up
            // to today.
            var movimientos = await _cuentasCorrientes.ObtenerMovimientosAsync(db, new FiltroCtaCtesModel
            {
                CUENTA = empresa,
                TIPCTA = -2,
                FECDSD = desde,
                FECHST = DateTime.Today,
                COMPEN = false, REALES = true, PRESUP = false,
            }, empresa);

            // The balance is requested with a default date, so it is not limited to the shown
            // range.
            dto.Saldo = await _cuentasCorrientes.ObtenerSaldoAsync(db, empresa, default, -2);

            // TakeLast keeps the last TopeComprobantes (15) movements in the order
            // ObtenerMovimientosAsync returns them.
            foreach (var m in movimientos.TakeLast(TopeComprobantes))
                dto.Items.Add(new CrmLineaTiempoItemDTO
                {
                    Fecha = m.Fecha,
                    Tipo = "comprobante",
                    Titulo = (m.Concepto ?? string.Empty).Trim(),
                    Detalle = m.Debe != 0 ? $"Debe $ {m.Debe:N2}" : $"Haber $ {m.Haber:N2}",
                    Canal = "Cuenta corriente",
                });
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "CRM: la línea de tiempo no pudo leer la cuenta corriente de {Cuenta}", empresa);
            dto.Avisos.Add("No se pudo leer la cuenta corriente.");
        }
    }
}
