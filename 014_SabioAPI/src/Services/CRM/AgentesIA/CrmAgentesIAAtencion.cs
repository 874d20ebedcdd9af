#region LIBRERIAS
using System.Collections.Concurrent;
using Comunes;
using Microsoft.Extensions.DependencyInjection;
using ConsumoIaMensual = SabioAPI.RalbeTia.Consumo.ConsumoIaMensual;
using CrmAgenteIA = SabioAPI.RalbeTia.CrmAgentesIA.CrmAgenteIA;
using CrmAgenteIAPase = SabioAPI.RalbeTia.CrmAgentesIA.CrmAgenteIAPase;
using ICrmMediaStorageService = SabioAPI.Interfaces.CRM.ICrmMediaStorageService;
using ICRMTicketsService = SabioAPI.Interfaces.CRM.ICRMTicketsService;
using IBandejaWhatsAppService = SabioAPI.Services.WhatsApp.IBandejaWhatsAppService;
using ICrmPlantillasService = SabioAPI.Interfaces.CRM.ICrmPlantillasService;
#endregion

namespace SabioAPI.Services.CRM.AgentesIA;

/// <summary>
/// Encola los mensajes que llegan a una charla y deja que el agente del canal los atienda, sugiera una respuesta o pase la charla a una persona.
/// </summary>
/// <remarks>
/// Los mensajes que llegan en ráfaga se juntan y se atienden de una vez. Y una vuelta a la vez por charla, aunque vengan varios mensajes al mismo tiempo: se contestan de a uno, el segundo viendo lo que contestó el primero.
/// </remarks>
public sealed class CrmAgentesIAAtencion : ICrmAgentesIAAtencion
{
    #region VARIABLES

    private ICrmAgentesIAConfig _config;
    private CrmAgentesIACharlas _charlas;
    private ConsumoIaMensual _consumo;
    private ICrmMediaStorageService _media;
    private Microsoft.Extensions.Configuration.IConfiguration _configuracion;
    private Microsoft.Extensions.DependencyInjection.IServiceScopeFactory _scopes;

    /// <summary>Largo máximo de una respuesta en Instagram.</summary>
    private const int MaxCaracteresInstagram = 900;

    /// <summary>Largo máximo de una respuesta en los demás canales.</summary>
    private const int MaxCaracteres = 3500;

    /// <summary>¿Cuánto espera tras lo último que le mandaron antes de mirarlo? Un *ya le contesto* o un audio a media charla llegan en ráfaga; dos respuestas por esa ráfaga son peores que una. <see cref="TimeSpan"/> propio para que se pueda acortar en las pruebas.</summary>
    public static TimeSpan Espera { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>Cuánto se recuerda un envío anotado a la espera de su eco.</summary>
    private static readonly TimeSpan EsperaDelEco = TimeSpan.FromMinutes(5);

    /// <summary>Cuánto espera antes de volver a pedirle la respuesta al modelo tras una falla.</summary>
    public static TimeSpan ReintentoDelModelo { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// One pending batch per alias and chat. Keys are compared ignoring case, like the per-chat
    /// locks in CrmAgentesIACharlas, so both resolve the same chat the same way.
    /// </summary>
    private readonly ConcurrentDictionary<string, Pendiente> _pendientes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys come from ClaveDelEco, which already lowercases the alias, so an ordinal comparison is
    /// enough. The value is when the send was noted, which is used for pruning.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _porSalir = new(StringComparer.Ordinal);

    #endregion

    public CrmAgentesIAAtencion(ICrmAgentesIAConfig config, CrmAgentesIACharlas charlas, ConsumoIaMensual consumo, ICrmMediaStorageService media, Microsoft.Extensions.Configuration.IConfiguration configuracion, Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopes)
    {
        _config = config;
        _charlas = charlas;
        _consumo = consumo;
        _media = media;
        _configuracion = configuracion;
        _scopes = scopes;
    }

    /// <summary>El contacto que usan los agentes del canal.</summary>
    private int AgenteCanal => int.TryParse(_configuracion["Settings:SabioIA:WhatsApp:AgenteIAId"], out var n) ? n : 1111;

    #region INTERFACE

    /// <inheritdoc />
    public async Task<bool> EncolarAsync(string alias, QuataTia.DTOs.CRM.ChatBandejaDTO chat, string idMensaje)
    {
        var agente = _config.DelCanal(alias, chat.Plataforma);
        if (agente is null || string.IsNullOrWhiteSpace(idMensaje)) { return false; }
        // Si solo atiende contactos agendados, el desconocido se ignora.
        if (!agente.AtiendeDesconocidos && !chat.ContactoAgendado) { return false; }

        var estado = _charlas.Leer(alias, chat.ChatId);

        // La pausa y el pase tienen que mirarse AHORA, antes de encolar.
        if (estado.PausaHasta.HasValue && estado.PausaHasta.Value > DateTime.Now) { return false; }
        // Once a ticket has been handed to a person, new messages on that same ticket are dropped
        // here, before any timer or model work starts.
        if (chat.TicketNumero is { } ticketDelChat && ticketDelChat == estado.TicketPasado) { return false; }
        // Sin charla en el CRM, el tope corta ANTES de gastar un modelo.
        if ((chat.TicketNumero ?? 0) <= 0 && Tope(alias, estado) is not null) { return false; }

        await using (var scope = _scopes.CreateAsyncScope())
        {
            // CrmAgenteIA is resolved from a fresh scope because this service outlives any
            // request. The scope is disposed right after the check.
            if (!await scope.ServiceProvider.GetRequiredService<SabioAPI.RalbeTia.CrmAgentesIA.CrmAgenteIA>().PuedeAtenderAsync(alias, agente, CancellationToken.None)) { return false; }
        }

        bool atiende;
        switch (agente.Modo)
        {
            case "sugiere":
                // Para sugerir hace falta una charla del CRM donde dejar la sugerencia.
                if (chat.TicketNumero is not { } ticket || ticket <= 0) { return false; }
                atiende = false;
                break;
            case "atiende":
            case "fuera-horario":
                if (agente.Modo == "fuera-horario" && !await FueraDeHorarioAsync(alias)) { return false; }
                // A ticket assigned to anyone other than the channel contact or this agent's own
                // CRM user belongs to someone else, so the agent stays out of it.
                if ((chat.TicketNumero ?? 0) > 0 && chat.AgenteNumero is > 0 && chat.AgenteNumero != AgenteCanal && chat.AgenteNumero != agente.AgenteCrm) { return false; }
                // Nadie le quita un contacto a una persona del staff: si la trae en la mano, el agente se queda afuera.
                if (!string.IsNullOrWhiteSpace(chat.ViendoAgenteNombre)) { return false; }
                atiende = true;
                break;
            default: return false;
        }

        // Una cola por alias y charla.
        var clave = alias + "|" + chat.ChatId;
        // The same Pendiente instance is shared by every message of the chat. It is also the lock
        // object for its id set and timer.
        var pendiente = _pendientes.GetOrAdd(clave, _ => new Pendiente());
        CancellationTokenSource espera;
        lock (pendiente)
        {
            // The HashSet drops a repeated message id within the same batch.
            pendiente.Ids.Add(idMensaje);
            // El contacto siguió escribiendo: la espera vuelve a empezar desde el último mensaje del ratito.
            pendiente.Espera?.Cancel();
            // Only the newest source is left uncancelled, so only one delayed task per burst
            // reaches AtenderAsync. That task drains every id gathered so far.
            pendiente.Espera = espera = new CancellationTokenSource();
        }

        // Fire and forget: the caller gets its answer right away, and the turn runs after the
        // quiet period.
        _ = Task.Run(async () =>
        {
            // Cancellation means a later message restarted the wait. The later task takes this
            // message along with its own.
            try { await Task.Delay(Espera, espera.Token); }
            catch (OperationCanceledException) { return; }
            await AtenderAsync(alias, clave, agente, chat);
        });
        // True only when the agent will answer itself. "sugiere" still queues the message but
        // reports false.
        return atiende;
    }

    /// <inheritdoc />
    public void SalienteDelNegocio(string alias, string chatId, string plataforma, string texto, params string[] ids)
    {
        var agente = _config.DelCanal(alias, plataforma);
        if (agente is null) { return; }
        // Leading whitespace is dropped only for the prefix checks. The echo key uses its own trim
        // of the original text.
        var trim = (texto ?? string.Empty).TrimStart();
        // El nombre del agente con su separador: es una respuesta del propio agente.
        if (trim.StartsWith("*" + agente.Nombre + "*", StringComparison.Ordinal)
            || trim.StartsWith(agente.Nombre + ":", StringComparison.Ordinal)) { return; }

        // Un mensaje que el CRM ya tiene anotado no es de una persona del negocio.
        if (_media.BuscarDetallePorIdMensaje(alias, ids) is not null) { return; }

        // Un envío del agente anotado antes de mandarlo: su propio eco llega después y no la pausa.
        if (_porSalir.TryRemove(ClaveDelEco(alias, chatId, texto), out _)) { return; }

        // Zero or a negative value turns off the pause after a staff message.
        var horas = _config.Leer(alias).SilencioTrasPersonaHoras;
        if (horas <= 0) { return; }
        // This is the same per-chat lock AtenderAsync holds. Waiting on it keeps a running turn,
        // which saves its own copy of the state, from overwriting the new pause.
        var candado = _charlas.Candado(alias, chatId);
        // En segundo plano: el carril de la charla puede estar mandando su respuesta en este mismo instante.
        _ = Task.Run(async () =>
        {
            await candado.WaitAsync();
            try
            {
                var estado = _charlas.Leer(alias, chatId);
                estado.PausaHasta = DateTime.Now.AddHours(horas);
                _charlas.Guardar(alias, chatId, estado);
            }
            finally { candado.Release(); }
        });
    }

    /// <inheritdoc />
    public void VaASalir(string alias, string chatId, string texto)
    {
        // Una charla sin movimiento no deja la ficha colgada: lo viejo se va primero.
        var corte = DateTime.Now - EsperaDelEco;
        // Entries older than EsperaDelEco are pruned on every new note. An echo that never arrives
        // cannot keep its entry forever.
        foreach (var viejo in _porSalir.Where(p => p.Value < corte).Select(p => p.Key).ToList()) { _porSalir.TryRemove(viejo, out _); }

        // The same text sent twice within the window shares one entry, so only the first echo is
        // absorbed.
        _porSalir[ClaveDelEco(alias, chatId, texto)] = DateTime.Now;
    }

    /// <summary>Para qué charla y con qué texto se anota el envío.</summary>
    private static string ClaveDelEco(string alias, string chatId, string? texto) => $"{alias.Trim().ToLowerInvariant()}|{chatId}|{(texto ?? string.Empty).Trim()}";

    #endregion

    #region METODOS

    private async Task AtenderAsync(string alias, string clave, QuataTia.DTOs.CRM.CrmAgenteIADTO agente, QuataTia.DTOs.CRM.ChatBandejaDTO chat)
    {
        var candado = _charlas.Candado(alias, chat.ChatId);
        // Turns for one chat run one at a time. The next turn reads the state the previous one
        // saved.
        await candado.WaitAsync();
        var ticket = chat.TicketNumero ?? 0;
        var sugiere = agente.Modo == "sugiere";
        CrmAgentesIACharla? estado = null;
        var abierto = false;
        try
        {
            // Se toman todos los mensajes juntados hasta ahora.
            List<string> pendientes;
            // No batch for this chat means there is nothing to answer.
            if (!_pendientes.TryGetValue(clave, out var pendiente)) { return; }
            lock (pendiente)
            {
                // Copy and clear under the lock. Messages arriving during this turn start a new
                // batch for the next turn.
                pendientes = pendiente.Ids.ToList();
                pendiente.Ids.Clear();
            }

            estado = _charlas.Leer(alias, chat.ChatId);
            if (estado.PausaHasta.HasValue && estado.PausaHasta.Value > DateTime.Now) { return; }
            // Endosada a una persona en esta charla: ya no se le mete el agente, ni siquiera en modo sugerencia.
            if (ticket > 0 && ticket == estado.TicketPasado) { return; }

            var atendidos = estado.Atendidos;
            // Ids already handled in an earlier turn are skipped, up to the last 200 remembered.
            var nuevos = pendientes.Where(id => !atendidos.Contains(id)).ToList();
            if (nuevos.Count == 0) { return; }

            estado.Atendidos.AddRange(nuevos);
            // Saved before the model is called, so these ids are never answered twice, even if the
            // turn fails later.
            _charlas.Guardar(alias, chat.ChatId, estado);

            await using var scope = _scopes.CreateAsyncScope();
            var sp = scope.ServiceProvider;
            var tickets = sp.GetRequiredService<ICRMTicketsService>();

            // Un agente de ventas solo atiende charlas que son de ventas: las demás corresponden a una recepcionista.
            if (ticket > 0 && agente.Proposito == "ventas" && !(await sp.GetRequiredService<ICrmEmbudoService>().VentaAsync(alias, ticket, default)).EsVenta) { return; }

            if (!sugiere)
            {
                // Todavía no hay charla en el CRM (primer mensaje muy rápido): el propio camino del agente la abre.
                if (ticket <= 0)
                {
                    var vende = agente.Proposito == "ventas";
                    if (vende) { await sp.GetRequiredService<ICrmEmbudoService>().AsegurarTipoDeVentasAsync(alias); }
                    // The handed-over ticket is passed along so the open path can take it into
                    // account.
                    var resultado = await sp.GetRequiredService<IBandejaWhatsAppService>().AtenderConAgenteIAAsync(alias, chat.ChatId, agente.AgenteCrm, vende, estado.TicketPasado);
                    if (resultado.TicketNumero <= 0)
                    {
                        MyLogger.logger.Warning("Agentes del CRM: {Agente} no pudo atender la charla {Chat} de {Alias}: {Error}", agente.Nombre, chat.ChatId, alias, resultado.Error);
                        return;
                    }
                    ticket = resultado.TicketNumero;
                    // Remembered so a missing reply on a chat the agent just opened still hands it
                    // to a person.
                    abierto = resultado.TicketCreado;
                    // El agente trabaja con la charla recién abierta.
                    chat.TicketNumero = ticket;
                    if (resultado.CuentaNumint > 0) { chat.CuentaNumint = resultado.CuentaNumint; }
                }
                else if (!await tickets.TomarComoAgenteIAAsync(alias, ticket, agente.AgenteCrm))
                {
                    return;
                }
            }

            // Sin charla en el CRM no hay dónde contestar ni dónde sugerir.
            if (ticket <= 0) { return; }

            // The cap is checked only after a ticket exists, so the notice always has a ticket to
            // go to.
            var aviso = Tope(alias, estado);
            if (aviso is not null)
            {
                // El aviso sale una sola vez por charla: tapar cada réplica le robaba la charla al propio agente.
                if (!estado.AvisoTope || (!sugiere && (ticket <= 0 || ticket != estado.TicketPasado)))
                {
                    estado.AvisoTope = true;
                    if (sugiere) { await tickets.EnviarMensajeDeAgenteIAAsync(alias, ticket, aviso, agente.AgenteCrm, notaInterna: true); }
                    else { await PasarAPersonaAsync(sp, alias, agente, ticket, aviso, estado); }
                }
                // Saved even when no notice is sent, so the AvisoTope flag persists.
                _charlas.Guardar(alias, chat.ChatId, estado);
                return;
            }

            var agenteIA = sp.GetRequiredService<CrmAgenteIA>();
            var respuesta = await agenteIA.AtenderAsync(alias, agente, chat, ticket, estado.AtendidoHasta, estado.PresupuestosDia, estado.LinksDia, CancellationToken.None);
            // Una falla del modelo sin herramientas usadas pero con texto: se le vuelve a pedir la respuesta una vez.
            if (respuesta?.Fallo == true && respuesta.Herramientas is { Count: 0 } && !string.IsNullOrEmpty(respuesta.Texto))
            {
                await Task.Delay(ReintentoDelModelo);
                respuesta = await agenteIA.AtenderAsync(alias, agente, chat, ticket, estado.AtendidoHasta, estado.PresupuestosDia, estado.LinksDia, CancellationToken.None);
            }
            if (respuesta is null)
            {
                // La charla la abrió el agente y no hay respuesta: el contacto no se queda mudo.
                if (abierto && !sugiere) { await PasarAPersonaAsync(sp, alias, agente, ticket, "No se pudo leer el mensaje del contacto: sigue una persona.", estado); _charlas.Guardar(alias, chat.ChatId, estado); }
                return;
            }

            estado.AtendidoHasta = respuesta.AtendidoHasta ?? estado.AtendidoHasta;
            // Max keeps the daily counters from going down if the reply reports a lower number.
            estado.PresupuestosDia = Math.Max(estado.PresupuestosDia, respuesta.PresupuestosDia);
            estado.LinksDia = Math.Max(estado.LinksDia, respuesta.LinksDia);

            // Lo que no salió se le avisa a una persona desde la charla del CRM.
            if (respuesta.Fallas.Count > 0)
            {
                await tickets.EnviarMensajeDeAgenteIAAsync(alias, ticket, string.Join("\n", respuesta.Fallas), agente.AgenteCrm, notaInterna: true);
            }

            if (respuesta.Fallo || string.IsNullOrWhiteSpace(respuesta.Texto))
            {
                // In suggest mode nothing is handed over. Only the collected failures above reach
                // the ticket.
                if (!sugiere) { await PasarAPersonaAsync(sp, alias, agente, ticket, "El agente no pudo responder: sigue una persona.", estado); }
                _charlas.Guardar(alias, chat.ChatId, estado);
                return;
            }

            // Contestó: cuenta para el tope aunque la entrega haya fallado (el gasto del modelo ya ocurrió).
            estado.RespuestasDia++;
            // When the agent hands over, the ticket is marked now, so later messages on it stay
            // quiet.
            if (respuesta.PasoAPersona) { estado.TicketPasado = ticket; }
            // Primero la anotación, después el envío.
            _charlas.Guardar(alias, chat.ChatId, estado);

            if (sugiere)
            {
                await tickets.EnviarMensajeDeAgenteIAAsync(alias, ticket, "Sugerencia para contestarle:\n" + respuesta.Texto.Trim(), agente.AgenteCrm, notaInterna: true);
                return;
            }

            // Con pase la respuesta sale tal cual; sin pase se toma la charla para mandarla, y si no se pudo tomar queda como respuesta sugerida.
            bool sigue = respuesta.PasoAPersona;
            if (!sigue)
            {
                // Without a handover the agent must hold the ticket to answer. Holding it a second
                // time here covers a person taking it during the model call.
                sigue = await tickets.TomarComoAgenteIAAsync(alias, ticket, agente.AgenteCrm);
            }
            // When the ticket could not be taken, the text goes only to staff as a note. It is not
            // trimmed to the channel limit.
            var mensaje = await tickets.EnviarMensajeDeAgenteIAAsync(alias, ticket, sigue ? Recortar(respuesta.Texto.Trim(), chat.Plataforma) : "Iba a contestarle:\n" + respuesta.Texto.Trim(), agente.AgenteCrm, notaInterna: !sigue);

            // La respuesta no le llegó al contacto: sigue una persona.
            if (sigue && !mensaje.Entregado && ticket != estado.TicketPasado)
            {
                await PasarAPersonaAsync(sp, alias, agente, ticket, "La respuesta del agente no le llegó al contacto: sigue una persona.", estado);
                _charlas.Guardar(alias, chat.ChatId, estado);
            }
        }
        catch (Exception ex)
        {
            // Si falló a mitad de camino, una persona se entera.
            MyLogger.logger.Error(ex, "Agentes del CRM: no se pudo atender la charla {Chat} de {Alias}", chat.ChatId, alias);
            // estado is null if the failure happened before the state was read.
            // PasarTrasFallaAsync then does nothing.
            await PasarTrasFallaAsync(alias, agente, ticket, sugiere, estado, chat.ChatId);
        }
        finally
        {
            candado.Release();
        }
    }

    private async Task PasarTrasFallaAsync(string alias, QuataTia.DTOs.CRM.CrmAgenteIADTO agente, int ticket, bool sugiere, CrmAgentesIACharla? estado, string chatId)
    {
        // A handover happens only when answering, with a ticket and a state, and only if this
        // ticket was not already handed over.
        if (sugiere || ticket <= 0 || estado is null || estado.TicketPasado == ticket) { return; }

        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            await PasarAPersonaAsync(scope.ServiceProvider, alias, agente, ticket, "El agente no pudo responder: sigue una persona.", estado);
            _charlas.Guardar(alias, chatId, estado);
        }
        catch (Exception ex) { MyLogger.logger.Error(ex, "Agentes del CRM: tampoco se pudo pasar a una persona el ticket {Ticket} de {Alias}", ticket, alias); }
    }

    /// <summary>Corta el texto a lo que el canal acepta, preferentemente en un salto de línea o un punto.</summary>
    private static string Recortar(string texto, string plataforma)
    {
        var maximo = string.Equals(plataforma, "instagram", StringComparison.OrdinalIgnoreCase) ? MaxCaracteresInstagram : MaxCaracteres;
        if (texto.Length <= maximo) { return texto; }
        // The search goes backward from the last allowed index. Example with a limit of 900: a '.'
        // at 600 is past half (450), so the cut is at 601 and keeps the dot. A break at 300 is too
        // early, so the cut is a hard one at 900.
        var corte = texto.LastIndexOfAny(['\n', '.'], maximo - 1);
        return texto[..(corte > maximo / 2 ? corte + 1 : maximo)].TrimEnd();
    }

    private async Task PasarAPersonaAsync(IServiceProvider sp, string alias, QuataTia.DTOs.CRM.CrmAgenteIADTO agente, int ticket, string motivo, CrmAgentesIACharla estado)
    {
        // Marked before the call. If the handover throws, PasarTrasFallaAsync sees the ticket as
        // already handed over and does not try again.
        estado.TicketPasado = ticket;
        await CrmAgenteIAPase.PasarAsync(sp, alias, agente, ticket, motivo);
    }

    /// <summary>Aviso para el contacto cuando el agente ya no le puede contestar (tope comercial), o <c>null</c> si sí puede.</summary>
    private string? Tope(string alias, CrmAgentesIACharla estado)
    {
        var config = _config.Leer(alias);
        // A limit of zero means every chat is already at the cap.
        if (estado.RespuestasDia >= config.MaxRespuestasPorContactoDia)
        {
            return "El agente llegó al tope de hoy en esta charla (" + (config.MaxRespuestasPorContactoDia == 1 ? "1 respuesta" : $"{config.MaxRespuestasPorContactoDia} respuestas") + "): sigue una persona.";
        }

        // A monthly spend of zero or less turns off the money cap.
        if (config.TopeUsdMes > 0m)
        {
            // The first day of the current local month, which is the period key for the spending
            // lookup.
            var mes = DateOnly.FromDateTime(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
            // Only the spend recorded under the "agente" function counts toward this cap.
            if (_consumo.PorFuncion(alias, mes).FirstOrDefault(f => f.Funcion == "agente").Usd >= config.TopeUsdMes)
            {
                return $"Los agentes llegaron al gasto del mes (US$ {config.TopeUsdMes:N2}): sigue una persona.";
            }
        }

        return null;
    }

    /// <summary>¿El negocio está ahora fuera de su horario de atención?</summary>
    private async Task<bool> FueraDeHorarioAsync(string alias)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var plantillas = scope.ServiceProvider.GetRequiredService<ICrmPlantillasService>();
        var config = await plantillas.ObtenerConfigAsync(alias);
        return plantillas.EstaFueraDeHorario(config, DateTime.Now);
    }

    #endregion

    /// <summary>Mensajes de una charla que esperan a que termine la ráfaga.</summary>
    private sealed class Pendiente
    {
        public CancellationTokenSource? Espera { get; set; }

        public HashSet<string> Ids { get; } = new(StringComparer.Ordinal);
    }
}
