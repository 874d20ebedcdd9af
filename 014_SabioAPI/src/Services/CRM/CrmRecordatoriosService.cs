/*
 * Stores CRM reminders and alerts as rows of the Alertas table. They are told apart from other
 * alerts only by the Priori marker, and Detall holds the ticket, reason, agents, subject and
 * priority as JSON. Most public methods read the caller's alias from the HTTP user, open a
 * database context for that alias and resolve the current CRM agent through the tickets service.
 * New rows take the highest Numero plus one, and GuardarConNumeroNuevoAsync retries when another
 * insert took that number first. Reads pass rows through MapearTodas, which drops rows whose
 * Detall is not readable JSON. The overdue and notified methods take the alias as a parameter
 * instead.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Services.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Recordatorios y alertas del CRM.
///
/// Un recordatorio es una fila de Alertas con Priori = 'CRMSNOOZE' (o 'CRMALERTA' si no tiene
/// ticket). El detalle guarda un JSON con el ticket, el motivo, los agentes, el asunto y la
/// prioridad, para volver al caso cuando suena.
/// </summary>
public class CrmRecordatoriosService : ServiceErrorBase, Interfaces.CRM.ICrmRecordatoriosService
{
    /// <summary>
    /// Each call creates its own context from this factory with the caller's alias and disposes it
    /// at the end, so no tracked state survives between calls.
    /// </summary>
    private readonly ISabioDbContextFactory _dbContextFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Used only for ValidarAgenteActualAsync, whose result supplies the agent's AgenteNumero and
    /// UsuarioNumero; a null result means the caller is not a CRM agent.
    /// </summary>
    private readonly Interfaces.CRM.ICRMTicketsService _tickets;

    /// <summary>'CRMSNOOZE' en la Priori: lo que distingue a un recordatorio de ticket del CRM
    /// de una alerta del programa.</summary>
    private const string MarcaCrm = "CRMSNOOZE";

    public CrmRecordatoriosService(
        ISabioDbContextFactory dbContextFactory,
        IHttpContextAccessor httpContextAccessor,
        Interfaces.CRM.ICRMTicketsService tickets)
    {
        _dbContextFactory = dbContextFactory;
        _httpContextAccessor = httpContextAccessor;
        _tickets = tickets;
    }

    // Las alertas que creó el CRM sin ticket usan otra marca.
    private const string MarcaCrmLibre = "CRMALERTA";

    /// <summary>
    /// Only rows with one of the two CRM markers may be edited, completed or deleted here; any
    /// other Priori, including null, is rejected.
    /// </summary>
    private static bool EsDelCrm(string priori) => priori == MarcaCrm || priori == MarcaCrmLibre;

    #region Posponer (ZDF)

    /// <summary>
    /// Creates a ticket reminder for the current agent at fechaHora. The order is alias, future
    /// check, agent, ticket lookup, closing the ticket's pending reminders, then the insert. Any
    /// failure up to the ticket lookup throws InvalidOperationException before anything is changed.
    /// </summary>
    public async Task<QuataTia.DTOs.CRM.CrmRecordatorioDTO> PosponerAsync(int ticketNumero, DateTime fechaHora, string motivo)
    {
        // The alias selects the database for the context, so without it the method stops before
        // touching data.
        var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias))
            throw new InvalidOperationException("No se pudo obtener el alias del usuario");

        // Después de sacar el alias: con el revés, un llamado sin sesión daría un error de
        // validación en vez del que dice "falta la sesión", que es el que serviría para el log.
        if (fechaHora <= DateTime.Now)
            throw new InvalidOperationException("El recordatorio tiene que quedar en el futuro.");

        // Checked after the date, so an invalid date fails without calling the tickets service.
        var agente = await _tickets.ValidarAgenteActualAsync()
                     ?? throw new InvalidOperationException("El usuario no está registrado como agente CRM.");

        using var db = _dbContextFactory.CreateDbContext(alias);

        // The ticket must exist in Crm_Relaciones; its Cuenta links to Cuentas.Numint, and its
        // Titulo is the fallback subject.
        var relacion = await db.Crm_Relaciones.AsNoTracking().FirstOrDefaultAsync(r => r.Numero == ticketNumero)
                      ?? throw new InvalidOperationException($"Ticket #{ticketNumero} no encontrado");

        // Solo el nombre de la cuenta, para el asunto del recordatorio.
        var cuentaNombre = await db.Cuentas.AsNoTracking()
            .Where(c => c.Numint == relacion.Cuenta)
            .Select(c => c.Nombre)
            .FirstOrDefaultAsync();

        // The ticket's earlier pending reminders are closed before the new one is added, so the
        // new reminder replaces them rather than sitting beside them.
        await CerrarPendientesAsync(db, ticketNumero);

        // Usuari y Propie llevan el mismo usuario: el del agente que pospone.
        var usuario = (short)agente.UsuarioNumero;

        // Snoozing always starts at 'media' priority with the same agent as origin and
        // destination. It leaves As empty because the subject goes into the Asunto column.
        var payload = new PayloadRecordatorio
        {
            T = ticketNumero,
            M = Recortar(motivo, 400),
            Ad = agente.AgenteNumero,
            Ao = agente.AgenteNumero,
            P = "media"
        };

        // The account name wins over the ticket title: ticket 57 with account 'Norte' gives
        // 'Ticket #57 - Norte', trimmed and cut to 100 characters.
        var asunto = Recortar($"Ticket #{ticketNumero} - {cuentaNombre ?? relacion.Titulo}", 100);

        // The new number is the current maximum plus one, so a maximum of 41 gives 42, and an
        // empty table (null maximum read as 0) gives 1. Concurrent inserts can pick the same
        // value, which GuardarConNumeroNuevoAsync handles.
        var numero = (await db.Alertas.MaxAsync(a => (int?)a.Numero)).GetValueOrDefault() + 1;

        // Vencim keeps only the date and Hora only the time of day; Mapear joins them back into
        // FechaHora. Leido and Comple start at 0, so the reminder counts as unread and pending.
        var alerta = new AlertasModel
        {
            Numero = numero,
            Usuari = usuario,
            Propie = usuario,
            Fecha = DateTime.Now,
            Inicio = DateTime.Now,
            Vencim = fechaHora.Date,
            Hora = fechaHora.TimeOfDay,
            Priori = MarcaCrm,
            Asunto = FirebirdIso88591Text.Sanear(asunto),
            Detall = FirebirdIso88591Text.Sanear(JsonSerializer.Serialize(payload)),
            Leido = 0,
            Comple = 0
        };

        // Add only marks the row for insertion; nothing reaches the database until
        // GuardarConNumeroNuevoAsync saves.
        db.Alertas.Add(alerta);
        await GuardarConNumeroNuevoAsync(db, alerta);

        // Reached only after the save succeeds, with the owner's user number, so the agenda is
        // told about a row that exists.
        AgendaService.AvisarCambioExterno(alias, [usuario]);

        // The DTO is built from the in-memory payload, so agent and account names are not filled
        // in here, unlike in GuardarAlertaAsync.
        return Mapear(alerta, payload);
    }

    #endregion

    #region Retomar (CRM-256)

    /// <summary>
    /// Closes every pending reminder of the ticket and returns how many were closed; zero means
    /// nothing was saved and nobody was notified.
    /// </summary>
    public async Task<int> RetomarAsync(int ticketNumero)
    {
        var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias))
            throw new InvalidOperationException("No se pudo obtener el alias del usuario");

        using var db = _dbContextFactory.CreateDbContext(alias);

        var cerrados = await CerrarPendientesAsync(db, ticketNumero);

        if (cerrados > 0)
        {
            // Saving only when something was closed avoids a round trip for tickets with no
            // pending reminders.
            await db.SaveChangesAsync();

            // Si no es agente no tenía cómo tener uno sonando.
            var agente = await _tickets.ValidarAgenteActualAsync();
            if (agente is not null)
                AgendaService.AvisarCambioExterno(alias, [agente.UsuarioNumero]);
        }

        return cerrados;
    }

    #endregion

    #region Listar pendientes del mozo (ATP)

    /// <summary>
    /// Los recordatorios de ticket del usuario actual que todavía no se completaron, ordenados
    /// por fecha y hora.
    /// </summary>
    public async Task<List<QuataTia.DTOs.CRM.CrmRecordatorioDTO>> ObtenerMisPendientesAsync()
    {
        // A missing alias or a caller who is not an agent gets an empty list instead of an
        // exception, unlike the write methods.
        var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias))
            return new();

        var agente = await _tickets.ValidarAgenteActualAsync();
        if (agente is null)
            return new();

        using var db = _dbContextFactory.CreateDbContext(alias);

        var usuario = (short)agente.UsuarioNumero;

        // Only ticket reminders (MarcaCrm) assigned to the caller's user are read; a null Comple
        // counts as 0, so such rows are pending.
        var filas = await db.Alertas.AsNoTracking()
            .Where(a => a.Priori == MarcaCrm && a.Usuari == usuario && (a.Comple ?? 0) < Completado)
            .ToListAsync();

        // Sorting happens in memory, after MapearTodas has dropped rows with unreadable Detall.
        return MapearTodas(filas).OrderBy(r => r.FechaHora).ToList();
    }

    #endregion

    #region Alertas internas con fecha (CRM-258)

    /// <summary>
    /// Las alertas del CRM, con y sin ticket, con los nombres de agentes y cuenta completados.
    /// Primero las que faltan completar y después las completadas, cada grupo por fecha y hora.
    /// </summary>
    /// <param name="soloMias">
    /// true → solo las asignadas al usuario del agente actual; false → todas las del CRM.
    /// </param>
    /// <param name="incluirCompletadas">
    /// false → solo las que todavía no se completaron; true → también las completadas.
    /// </param>
    public async Task<List<QuataTia.DTOs.CRM.CrmRecordatorioDTO>> ObtenerAlertasAsync(bool soloMias, bool incluirCompletadas)
    {
        var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias))
            return new();

        var agente = await _tickets.ValidarAgenteActualAsync();
        if (agente is null)
            return new();

        using var db = _dbContextFactory.CreateDbContext(alias);

        var usuario = (short)agente.UsuarioNumero;

        // Both markers are read, so free alerts without a ticket appear alongside ticket
        // reminders.
        var consulta = db.Alertas.AsNoTracking()
            .Where(a => a.Priori == MarcaCrm || a.Priori == MarcaCrmLibre);

        if (soloMias)
            consulta = consulta.Where(a => a.Usuari == usuario);

        if (!incluirCompletadas)
            consulta = consulta.Where(a => (a.Comple ?? 0) < Completado);

        var filas = await consulta.ToListAsync();

        var dtos = MapearTodas(filas).ToList();
        await HidratarNombresAsync(db, dtos);
        // false sorts before true, so pending alerts come first and each group is ordered by
        // FechaHora.
        return dtos.OrderBy(r => r.Completada).ThenBy(r => r.FechaHora).ToList();
    }

    /// <summary>Completa los nombres del agente origen y destino y el de la cuenta del ticket
    /// de cada alerta, con una consulta por tabla.</summary>
    private static async Task HidratarNombresAsync(SabioDbContext.SabioDbContext db,
        IReadOnlyCollection<QuataTia.DTOs.CRM.CrmRecordatorioDTO> alertas)
    {
        // An empty list skips both lookups.
        if (alertas.Count == 0)
            return;

        // Each alert contributes both agent numbers, with zeros dropped and duplicates removed, so
        // one query fetches every name. An agent number with no match leaves its name null.
        var agenteIds = alertas.SelectMany(a => new[] { a.AgenteDestino, a.AgenteOrigen })
                               .Where(n => n > 0).Distinct().ToList();
        if (agenteIds.Count > 0)
        {
            var agentes = await db.Crm_Agentes.AsNoTracking()
                .Where(a => agenteIds.Contains(a.Numero))
                .Select(a => new { a.Numero, a.Nombre })
                .ToListAsync();

            foreach (var alerta in alertas)
            {
                alerta.AgenteDestinoNombre = agentes.FirstOrDefault(a => a.Numero == alerta.AgenteDestino)?.Nombre;
                alerta.AgenteOrigenNombre = agentes.FirstOrDefault(a => a.Numero == alerta.AgenteOrigen)?.Nombre;
            }
        }

        // Free alerts have TicketNumero 0 and keep a null CuentaNombre.
        var ticketIds = alertas.Where(a => a.TicketNumero > 0).Select(a => a.TicketNumero).Distinct().ToList();
        if (ticketIds.Count == 0)
            return;

        // Left join: a ticket whose Cuenta has no matching Cuentas row still yields an entry with
        // a null name. A ticket missing from Crm_Relaciones yields no entry.
        var cuentas = await (from r in db.Crm_Relaciones.AsNoTracking().Where(r => ticketIds.Contains(r.Numero))
                             join c in db.Cuentas.AsNoTracking() on r.Cuenta equals c.Numint into cj
                             from c in cj.DefaultIfEmpty()
                             select new { r.Numero, Nombre = c != null ? c.Nombre : null })
            .ToListAsync();

        foreach (var alerta in alertas.Where(a => a.TicketNumero > 0))
            alerta.CuentaNombre = cuentas.FirstOrDefault(c => c.Numero == alerta.TicketNumero)?.Nombre;
    }

    /// <summary>
    /// Creates an alert when dto.Numero is 0 or less and otherwise edits that existing CRM alert.
    /// All checks run before any change; a null dto throws ArgumentNullException and every other
    /// failure throws InvalidOperationException.
    /// </summary>
    public async Task<QuataTia.DTOs.CRM.CrmRecordatorioDTO> GuardarAlertaAsync(QuataTia.DTOs.CRM.GuardarAlertaRequestDTO dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias))
            throw new InvalidOperationException("No se pudo obtener el alias del usuario");

        if (string.IsNullOrWhiteSpace(dto.Asunto))
            throw new InvalidOperationException("La alerta necesita un asunto.");

        // Prioridad is matched case-insensitively against CrmAlertaPrioridades.Todas and stored
        // lowercased.
        if (!QuataTia.DTOs.CRM.CrmAlertaPrioridades.Todas.Contains(dto.Prioridad, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"La prioridad '{dto.Prioridad}' no existe.");

        var agente = await _tickets.ValidarAgenteActualAsync()
                     ?? throw new InvalidOperationException("El usuario no está registrado como agente CRM.");

        using var db = _dbContextFactory.CreateDbContext(alias);

        // Only new alerts must be in the future; an edit may keep or set a past date.
        if (dto.Numero <= 0 && dto.FechaHora <= DateTime.Now)
            throw new InvalidOperationException("La alerta tiene que quedar en el futuro.");

        // Si viene indicado, tiene que ser un agente válido; si no, cae al agente del usuario
        // que está mirando.
        var agenteDestino = dto.AgenteDestino > 0 ? dto.AgenteDestino : agente.AgenteNumero;

        // The fallback agent must resolve in Crm_Agentes too, so a caller missing there cannot
        // create alerts even for themselves.
        var usuarioDestino = await ResolverUsuarioDeAgenteAsync(db, agenteDestino)
                              ?? throw new InvalidOperationException("El agente elegido no existe en CRM_AGENTES.");

        // A TicketNumero of 0 or less means a free alert and skips this check.
        if (dto.TicketNumero > 0 && !await db.Crm_Relaciones.AsNoTracking().AnyAsync(r => r.Numero == dto.TicketNumero))
            throw new InvalidOperationException($"El ticket #{dto.TicketNumero} no existe.");

        AlertasModel alerta;
        if (dto.Numero > 0)
        {
            // Loaded with tracking, so the assignments below are saved by SaveChangesAsync without
            // an explicit update.
            var existente = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == dto.Numero)
                            ?? throw new InvalidOperationException($"La alerta #{dto.Numero} no existe.");

            // Una alerta que no creó el CRM no se edita desde acá.
            if (!EsDelCrm(existente.Priori))
                throw new InvalidOperationException("Esa alerta no la creó el CRM: editala desde el escritorio.");

            alerta = existente;
        }
        else
        {
            var numero = (await db.Alertas.MaxAsync(a => (int?)a.Numero)).GetValueOrDefault() + 1;
            // Propie is set only on creation, while Usuari is set below for both branches, so
            // editing never changes the owner.
            alerta = new AlertasModel
            {
                Numero = numero,
                Fecha = DateTime.Now,
                Inicio = DateTime.Now,
                // El propietario es el usuario de quien la crea; si no se resuelve, el del destino.
                Propie = (short)(await ResolverUsuarioDeAgenteAsync(db, agente.AgenteNumero)).GetValueOrDefault(usuarioDestino),
                Comple = 0
            };
            db.Alertas.Add(alerta);
        }

        // An edit can reassign the alert to another agent's user.
        alerta.Usuari = (short)usuarioDestino;

        // On edit, Ao is read from the old Detall before it is overwritten below, which keeps the
        // original creator. If the old JSON is unreadable, the current agent becomes the origin.
        var payload = new PayloadRecordatorio
        {
            T = dto.TicketNumero,
            M = Recortar(dto.Motivo, 400),
            Ad = agenteDestino,
            Ao = dto.Numero > 0
                ? LeerPayload(alerta.Detall)?.Ao ?? agente.AgenteNumero
                : agente.AgenteNumero,
            As = Recortar(dto.Asunto, 100),
            P = dto.Prioridad.ToLowerInvariant()
        };

        alerta.Vencim = dto.FechaHora.Date;
        alerta.Hora = dto.FechaHora.TimeOfDay;
        // Adding or removing the ticket on edit switches the marker, which moves the row into or
        // out of ObtenerMisPendientesAsync.
        alerta.Priori = dto.TicketNumero > 0 ? MarcaCrm : MarcaCrmLibre;
        alerta.Asunto = FirebirdIso88591Text.Sanear(Recortar(dto.Asunto, 100));
        alerta.Detall = FirebirdIso88591Text.Sanear(JsonSerializer.Serialize(payload));
        // Leido goes back to 0 on every save, so an edited alert is reported again by
        // ObtenerVencidosSinNotificarAsync once it is due; Comple is left unchanged.
        alerta.Leido = 0;

        // Only new rows can collide on Numero, so only they use the retrying save.
        if (dto.Numero > 0)
            await db.SaveChangesAsync();
        else
            await GuardarConNumeroNuevoAsync(db, alerta);
        var dtoResultado = Mapear(alerta, payload);
        // Unlike PosponerAsync, the result comes back with agent and account names filled in.
        await HidratarNombresAsync(db, new[] { dtoResultado });
        return dtoResultado;
    }

    /// <summary>
    /// Marca o desmarca una alerta del CRM como completada. Al completarla también queda leída.
    /// </summary>
    public async Task<bool> CompletarAlertaAsync(int numero, bool completada)
    {
        // Each failure returns false instead of throwing: no alias, a non-positive number, a
        // missing row, or a row without a CRM marker.
        var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias) || numero <= 0)
            return false;

        using var db = _dbContextFactory.CreateDbContext(alias);

        var alerta = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == numero);
        if (alerta is null || !EsDelCrm(alerta.Priori))
            return false;

        // Comple is written as exactly 100 or 0, and Completado treats 100 and above as done.
        // Unmarking leaves Leido as it was.
        alerta.Comple = completada ? 100 : 0;
        if (completada)
            alerta.Leido = 1;

        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> EliminarAlertaAsync(int numero)
    {
        var alias = _httpContextAccessor.HttpContext?.User.GetAlias();
        if (string.IsNullOrEmpty(alias) || numero <= 0)
            return false;

        using var db = _dbContextFactory.CreateDbContext(alias);

        var alerta = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == numero);
        if (alerta is null || !EsDelCrm(alerta.Priori))
            return false;

        // The row is deleted outright rather than marked.
        db.Alertas.Remove(alerta);
        await db.SaveChangesAsync();
        return true;
    }

    #endregion

    #region Alertas pendientes del chat (ahora)

    /// <summary>
    /// Las alertas del CRM ya vencidas que todavía no se leyeron ni se completaron.
    /// </summary>
    public async Task<List<QuataTia.DTOs.CRM.CrmRecordatorioDTO>> ObtenerVencidosSinNotificarAsync(string alias, CancellationToken ct = default)
    {
        // The alias comes as a parameter rather than from the HTTP context, so this works without
        // a request.
        if (string.IsNullOrWhiteSpace(alias))
            return new();

        using var db = _dbContextFactory.CreateDbContext(alias);

        // The database query compares Vencim against today's date only.
        var hoy = DateTime.Today;

        // Carga las del CRM sin leer cuyo Vencim es hoy o anterior; la hora se filtra en memoria.
        var filas = await db.Alertas.AsNoTracking()
            .Where(a => (a.Priori == MarcaCrm || a.Priori == MarcaCrmLibre)
                        && (a.Leido ?? 0) == 0
                        && (a.Comple ?? 0) < Completado
                        && a.Vencim != null
                        && a.Vencim <= hoy)
            .ToListAsync(ct);

        // If now is 10:00, a row due today at 09:30 is returned, while one due at 11:00 is loaded
        // but dropped until a later call. Rows due on earlier days always pass.
        var ahora = DateTime.Now;

        // Filtrado fino por hora en memoria (solo aplica si el Vencim es hoy).
        return MapearTodas(filas).Where(r => r.FechaHora <= ahora).OrderBy(r => r.FechaHora).ToList();
    }

    /// <summary>
    /// Marca al recordatorio como avisado en su propia fila (Leido = 1).
    /// </summary>
    public async Task MarcarNotificadoAsync(string alias, int recordatorioNumero, CancellationToken ct = default)
    {
        // A blank alias, a non-positive number or a missing row ends the call silently with no
        // change.
        if (string.IsNullOrWhiteSpace(alias) || recordatorioNumero <= 0)
            return;

        using var db = _dbContextFactory.CreateDbContext(alias);
        var fila = await db.Alertas.FirstOrDefaultAsync(a => a.Numero == recordatorioNumero, ct);
        if (fila is null)
            return;

        // Setting Leido removes the row from later ObtenerVencidosSinNotificarAsync results.
        fila.Leido = 1;
        await db.SaveChangesAsync(ct);
    }

    #endregion

    /// <summary>
    /// Guarda una alerta nueva; si otro ya tomó su número, toma el siguiente libre y vuelve a guardar.
    /// </summary>
    private static async Task GuardarConNumeroNuevoAsync(SabioDbContext.SabioDbContext db, AlertasModel alerta)
    {
        // Loops until a save succeeds, or until it fails for a reason other than a taken number.
        while (true)
        {
            try
            {
                await db.SaveChangesAsync();
                return;
            }
            catch (DbUpdateException)
            {
                var numero = alerta.Numero;
                // If no row holds the number, the failure had another cause and is rethrown
                // unchanged.
                if (!await db.Alertas.AsNoTracking().AnyAsync(a => a.Numero == numero))
                    throw;

                // Detaching drops the failed insert from the context so it can be added again
                // under the new number. Any other pending changes in the context stay and are
                // retried with it.
                db.Entry(alerta).State = EntityState.Detached;
                alerta.Numero = (await db.Alertas.MaxAsync(a => (int?)a.Numero)).GetValueOrDefault() + 1;
                db.Alertas.Add(alerta);
            }
        }
    }

    /// <summary>
    /// El usuario asociado a un agente de CRM_AGENTES, o null si el agente no existe.
    /// </summary>
    private static async Task<int?> ResolverUsuarioDeAgenteAsync(SabioDbContext.SabioDbContext db, int agenteNumero)
    {
        // Non-positive numbers never match an agent and return null without a query.
        if (agenteNumero <= 0)
            return null;

        // Projecting to int? makes a missing agent come back as null rather than 0.
        return await db.Crm_Agentes.AsNoTracking()
            .Where(a => a.Numero == agenteNumero)
            .Select(a => (int?)a.Usuario)
            .FirstOrDefaultAsync();
    }

    #region Retomar cola (automático)

    /// <summary>
    /// Cierra los recordatorios pendientes del ticket y devuelve cuántos cerró.
    /// </summary>
    private static async Task<int> CerrarPendientesAsync(SabioDbContext.SabioDbContext db, int ticketNumero)
    {
        // CrmPospuestos.CerrarDelTicketAsync does the closing; only the size of its result is used
        // here.
        var cerrados = await CrmPospuestos.CerrarDelTicketAsync(db, ticketNumero);
        return cerrados.Count;
    }

    #endregion

    #region Mapeo

    /// <summary>
    /// Returns null for blank text or invalid JSON, so callers treat both like a missing payload.
    /// </summary>
    private static PayloadRecordatorio? LeerPayload(string? detall)
    {
        if (string.IsNullOrWhiteSpace(detall))
            return null;

        try
        {
            return JsonSerializer.Deserialize<PayloadRecordatorio>(detall);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deferred: rows are mapped only when the result is enumerated, and rows without a readable
    /// payload are skipped.
    /// </summary>
    private static IEnumerable<QuataTia.DTOs.CRM.CrmRecordatorioDTO> MapearTodas(IEnumerable<AlertasModel> alertas)
    {
        foreach (var alerta in alertas)
        {
            var payload = LeerPayload(alerta.Detall);
            if (payload is null)
                continue;

            yield return Mapear(alerta, payload);
        }
    }

    /// <summary>
    /// FechaHora is Vencim plus Hora, so a Vencim day plus 14:30 gives that day at 14:30. A null
    /// Vencim falls back to today and a null Hora to midnight. The Asunto column wins over the
    /// payload's As, and a blank priority reads as 'media'.
    /// </summary>
    private static QuataTia.DTOs.CRM.CrmRecordatorioDTO Mapear(AlertasModel alerta, PayloadRecordatorio payload) => new()
    {
        Numero = alerta.Numero,
        TicketNumero = payload.T,
        FechaHora = (alerta.Vencim ?? DateTime.Today) + (alerta.Hora ?? TimeSpan.Zero),
        Motivo = payload.M,
        AgenteDestino = payload.Ad,
        AgenteOrigen = payload.Ao,
        Notificado = (alerta.Leido ?? 0) != 0,
        Completada = (alerta.Comple ?? 0) >= Completado,
        Asunto = alerta.Asunto ?? payload.As,
        Prioridad = string.IsNullOrWhiteSpace(payload.P) ? "media" : payload.P
    };

    /// <summary>
    /// Valor de Comple a partir del cual una alerta cuenta como completada.
    /// </summary>
    private const decimal Completado = 100m;

    /// <summary>
    /// Blank or null text becomes an empty string, never null. Other text is trimmed, then cut, so
    /// '  abcdef ' with largo 3 gives 'abc'.
    /// </summary>
    private static string? Recortar(string? texto, int largo)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        var limpio = texto.Trim();
        return limpio.Length <= largo ? limpio : limpio[..largo];
    }

    /// <summary>
    /// These property names are the JSON keys written into Detall, so renaming any of them makes
    /// existing rows unreadable by LeerPayload.
    /// </summary>
    private sealed class PayloadRecordatorio
    {
        /// <summary>Número del ticket.</summary>
        public int T { get; set; }

        /// <summary>Motivo.</summary>
        public string? M { get; set; }

        /// <summary>Agente destino.</summary>
        public int Ad { get; set; }

        /// <summary>Agente origen.</summary>
        public int Ao { get; set; }

        /// <summary>Asunto.</summary>
        public string? As { get; set; }

        /// <summary>Prioridad ('baja','media','alta','critica').</summary>
        public string? P { get; set; }
    }

    #endregion
}
