using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Comunes;
using QuataTia.DTOs.Agenda;
using SabioAPI.SabioIA.Services.Empresas;

namespace SabioAPI.Services.Agenda.Mail;

/// Los mails que llegaron por push. El aviso de Microsoft y el de Gmail entran sin token de
/// sesión: en vez de consultar ellos mismos, dejan el aviso acá y un hilo en segundo plano lo
/// atiende. Los eventos se publican en las pestañas abiertas del usuario.
public sealed class AgendaMailEnVivo
{
    /// Cuánto se deja que se junten los mails nuevos de un mismo usuario antes de que Selrovik
    /// los ordene en una sola pasada (AgendaMailAutoOrden).
    private static readonly TimeSpan EsperaTanda = TimeSpan.FromSeconds(20);

    /// Tope de verificaciones de suscripciones desconocidas por minuto, entre todas las empresas
    /// y usuarios. Protege ante una ráfaga de avisos de suscripciones desconocidas.
    private const int VerificacionesPorMinuto = 60;

    private readonly IServiceScopeFactory _scopes;

    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuracion;

    private readonly IConfiguracionEmpresasService _empresas;

    // Oyentes: las pestañas abiertas de cada empresa/usuario, cada una con su cola.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<MailEventoDTO>>> _oyentes = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, SemaphoreSlim> _turnos = new(StringComparer.OrdinalIgnoreCase);

    // Mails entrados hace poco, por usuario y buzón, a la espera de ordenarse en una sola pasada.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>> _porOrdenar = new(StringComparer.OrdinalIgnoreCase);

    // Verificaciones dentro de la ventana móvil del último minuto.
    private readonly Queue<DateTime> _verificaciones = new();

    public AgendaMailEnVivo(IServiceScopeFactory scopes, Microsoft.Extensions.Configuration.IConfiguration configuracion, IConfiguracionEmpresasService empresas)
    {
        _scopes = scopes;
        _configuracion = configuracion;
        _empresas = empresas;
    }

    private static string Clave(string alias, int usuario) => alias + "|" + usuario;

    /// Una pestaña abierta: cola propia (si va lenta no detiene a las otras); si se llena, se descartan los más viejos.
    public (Guid Id, ChannelReader<MailEventoDTO> Lector) Abrir(string alias, int usuario)
    {
        // Up to 200 pending events per tab; when full the oldest is dropped, so a slow tab loses
        // old events instead of blocking Publicar.
        var canal = Channel.CreateBounded<MailEventoDTO>(new BoundedChannelOptions(200) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
        var id = Guid.NewGuid();

        _oyentes.GetOrAdd(Clave(alias, usuario), _ => new ConcurrentDictionary<Guid, Channel<MailEventoDTO>>())[id] = canal;

        return (id, canal.Reader);
    }

    public void Cerrar(string alias, int usuario, Guid id)
    {
        if (_oyentes.TryGetValue(Clave(alias, usuario), out var pestanias) && pestanias.TryRemove(id, out var canal))
        {
            // Completing the writer ends the tab's reader loop after it drains what was queued.
            canal.Writer.TryComplete();
        }
    }

    /// El aviso de Graph: {value:[{subscriptionId, clientState}]}. El clientState lleva empresa y
    /// usuario de cuando se suscribió, así el aviso sabe a quién le toca sin token ni consulta.
    public void Recibir(JsonNode cuerpo)
    {
        if (cuerpo is not JsonObject raiz || raiz["value"] is not JsonArray avisos)
        {
            return;
        }

        // A clientState is "alias|user|third part"; anything without exactly three parts, with a
        // user that is not a positive short, or with no subscriptionId is dropped silently.
        foreach (var grupo in avisos.OfType<JsonObject>()
                .Select(a => (Aviso: a, Id: Texto(a["subscriptionId"]), Estado: Texto(a["clientState"])?.Split('|')))
                .Select(x => (x.Aviso, x.Id, x.Estado, Usuario: x.Estado is { Length: 3 } && short.TryParse(x.Estado[1], out var u) ? u : 0))
                .Where(x => x.Usuario > 0 && x.Id is not null)
                .Select(x => (x.Aviso, x.Id, Alias: x.Estado![0], Usuario: x.Usuario, Intimo: x.Estado![2], Conocida: AgendaMailService.SuscripcionConocida(x.Id!, x.Estado![0], x.Usuario, x.Estado![2])))
                .Where(x => x.Conocida || AgendaMailService.SuscripcionDesconocida(x.Id!))
                .GroupBy(x => (x.Alias, x.Usuario)))
        {
            // Conocidas: se atienden enseguida.
            var (alias, usuario) = grupo.Key;
            if (!AgendaService.Habilitada(_configuracion, alias) || !FuncionesEmpresaHelper.Habilitada(_configuracion, "AgendaMail", alias))
            {
                continue;
            }

            // Whether tabs are open is read now, at arrival time, and passed down; a tab opened
            // later in the same pass does not change it.
            var conOyentes = _oyentes.TryGetValue(Clave(alias, usuario), out var pestanias) && !pestanias.IsEmpty;

            // The notices are cloned because the JsonNode tree belongs to the request body, and
            // the background task outlives the request.
            var conocidos = grupo.Where(x => x.Conocida).Select(x => x.Aviso.DeepClone()).ToList();
            if (conocidos.Count > 0)
            {
                _ = Task.Run(() => AtenderAsync(alias, usuario, conocidos, conOyentes));
            }

            // Desconocidas: se verifican primero y, si resultan de la empresa, se atienden.
            var desconocidos = grupo.Where(x => !x.Conocida).Select(x => (x.Aviso.DeepClone(), x.Id!, x.Intimo)).ToList();
            // Unknown subscriptions are checked against the database only if the company exists
            // and the global quota allows it; when over quota the notice is dropped, not queued.
            if (desconocidos.Count > 0 && _empresas.ObtenerConfigPorAlias(alias) is not null && CupoVerificacion())
            {
                _ = Task.Run(() => VerificarAsync(alias, usuario, desconocidos, conOyentes));
            }
        }
    }

    /// <summary>
    /// Sliding window: timestamps older than one minute are discarded, then a slot is granted only
    /// while fewer than 60 remain. Example: 60 checks in the last 59 seconds means the 61st gets
    /// false.
    /// </summary>
    private bool CupoVerificacion()
    {
        DateTime ahora = DateTime.UtcNow;
        // The queue is a plain Queue, so every access goes through this lock.
        lock (_verificaciones)
        {
            while (_verificaciones.Count > 0 && ahora - _verificaciones.Peek() > TimeSpan.FromMinutes(1))
            {
                _verificaciones.Dequeue();
            }

            if (_verificaciones.Count >= VerificacionesPorMinuto)
            {
                return false;
            }

            _verificaciones.Enqueue(ahora);
            return true;
        }
    }

    private async Task VerificarAsync(string alias, int usuario, List<(JsonNode Aviso, string Id, string? Intimo)> avisos, bool conOyentes)
    {
        try
        {
            using (var scope = _scopes.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<IAgendaMailService>().ConocerSuscripcionesAsync(alias, usuario);
            }

            // Las que ahora se conocen se atienden como cualquier otra.
            var reconocidos = avisos.Where(a => AgendaMailService.SuscripcionConocida(a.Id, alias, usuario, a.Intimo)).Select(a => a.Aviso).ToList();
            if (reconocidos.Count > 0)
            {
                await AtenderAsync(alias, usuario, reconocidos, conOyentes);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Agenda · mail: no se pudo verificar un aviso de Microsoft contra la base (empresa {Alias}).", alias);
        }
    }

    /// El aviso de Gmail: un historial nuevo para una dirección que este servidor vigila.
    public void RecibirGmail(string direccion, ulong historial)
    {
        foreach (var cuenta in AgendaMailService.VigiladosGmail(direccion))
        {
            var (alias, usuario, correo) = cuenta;
            // Same company and AgendaMail checks as the Microsoft path; a Gmail address watched by
            // several users yields one task per user.
            if (!AgendaService.Habilitada(_configuracion, alias) || !FuncionesEmpresaHelper.Habilitada(_configuracion, "AgendaMail", alias))
            {
                continue;
            }

            var conOyentes = _oyentes.TryGetValue(Clave(alias, usuario), out var pestanias) && !pestanias.IsEmpty;

            _ = Task.Run(() => AtenderAsync(alias, usuario, (mail, ct) => mail.AvisosGmailAsync(alias, usuario, correo, historial, ct, conOyentes)));
        }
    }

    private static string? Texto(JsonNode? valor) => valor is JsonValue v && v.TryGetValue<string>(out var texto) ? texto : null;

    private Task AtenderAsync(string alias, int usuario, List<JsonNode> avisos, bool conOyentes)
        => AtenderAsync(alias, usuario, (mail, ct) => mail.AvisosAsync(alias, usuario, avisos, ct, conOyentes));

    /// Por cada mail nuevo, anota en los eventos de la empresa quién lo mandó, el asunto y el
    /// link al mail, si alguien escucha MAILNUEVO.
    private static void AnotarNuevos(IServiceProvider sp, string alias, int usuario, List<MailEventoDTO> nuevos)
    {
        var eventos = sp.GetRequiredService<SabioAPI.Services.Diagnostics.EventosEnLogs>();
        // Skipped when the user id does not fit in a short, because Anotar takes the user as
        // short.
        if (nuevos.Count == 0 || usuario is <= 0 or > short.MaxValue || !eventos.Escuchan(alias, "MAILNUEVO"))
        {
            return;
        }

        foreach (var ev in nuevos)
        {
            var resumen = ev.Mensaje;
            var direccion = resumen?.De?.Direccion?.Trim() ?? string.Empty;
            var remitente = string.IsNullOrWhiteSpace(resumen?.De?.Nombre) ? direccion : resumen!.De.Nombre.Trim() + " <" + direccion + ">";
            // Without '@' the whole address counts as the domain; with an empty address it is
            // empty.
            var dominio = direccion.Contains('@') ? direccion[(direccion.IndexOf('@') + 1)..] : direccion;
            var link = "/agenda?vista=mail&b=" + Uri.EscapeDataString(ev.Buzon) + "&m=" + Uri.EscapeDataString(ev.Id);
            eventos.Anotar(
                alias,
                (short)usuario,
                "MAILNUEVO",
                $"Entró un mail de {remitente}. Asunto: «{resumen?.Asunto?.Trim()}».{(resumen?.Adjuntos == true ? " Trae adjuntos." : string.Empty)} " +
                $"Buzón {ev.Buzon}, mail {ev.Id}. Link: {link}",
                dominio);
        }
    }

    private async Task AtenderAsync(string alias, int usuario, Func<IAgendaMailService, CancellationToken, Task<List<MailEventoDTO>>> leer)
    {
        // One semaphore per company|user key serializes fetching and sorting for that user, so two
        // pushes never process the same mailbox at once; entries are never removed from the
        // dictionary.
        var turno = _turnos.GetOrAdd(Clave(alias, usuario), _ => new SemaphoreSlim(1, 1));
        await turno.WaitAsync();
        try
        {
            using var scope = _scopes.CreateScope();
            scope.ServiceProvider.UsarEmpresaIA(alias);
            var mail = scope.ServiceProvider.GetRequiredService<IAgendaMailService>();
            // The read, follow-up closing and the rest of this pass share a 60-second limit; on
            // timeout the exception is logged and the semaphore is still released.
            using var corte = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var eventos = await leer(mail, corte.Token);
            foreach (var ev in eventos)
            {
                Publicar(alias, usuario, ev);
            }

            // Follow-ups are closed after publishing, so tabs see the mail even if closing fails.
            await CerrarSeguimientosAsync(scope.ServiceProvider, alias, usuario, eventos, corte.Token);

            var nuevos = eventos.Where(e => e.Tipo == MailEventoTipo.Nuevo && e.Buzon is not null && e.Id is not null).ToList();
            foreach (var ev in nuevos)
            {
                Juntar(alias, usuario, ev.Buzon!, ev.Id!);
            }

            // Logging uses the same "nuevos" list that was batched, so events with no mailbox or
            // id are neither logged nor sorted.
            AnotarNuevos(scope.ServiceProvider, alias, usuario, nuevos);

            if (nuevos.Count > 0)
            {
                var canalNuevos = scope.ServiceProvider.GetService<SabioAPI.Services.CRM.ICrmMailCanal>();
                canalNuevos?.Nuevos(alias, usuario, new List<(string, string)>(nuevos.Select(n => (n.Buzon!, n.Id!))));
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Agenda · mail: no se pudo atender un aviso de mail.");
        }
        finally
        {
            turno.Release();
        }
    }

    /// Apunta el mail entrado en la tanda de su buzón; la primera aparición de la tanda la abre.
    private void Juntar(string alias, int usuario, string buzon, string id)
    {
        var clave = Clave(alias, usuario);
        var nueva = false;
        // The factory runs only when the key is missing, so "nueva" is true just for the call that
        // opened the batch; GetOrAdd can run the factory in two threads at once, but only one
        // dictionary is stored.
        var porBuzon = _porOrdenar.GetOrAdd(clave, _ =>
        {
            nueva = true;
            return new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(StringComparer.Ordinal);
        });
        porBuzon.GetOrAdd(buzon, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal))[id] = 0;
        if (nueva)
        {
            // Only the opener schedules the sort, so a burst of mails yields one pass instead of
            // one per mail.
            _ = Task.Run(() => OrdenarTandaAsync(alias, usuario));
        }
    }

    private async Task OrdenarTandaAsync(string alias, int usuario)
    {
        // The first mail of a batch starts this wait; mails arriving during the 20 seconds land in
        // the same dictionary, and TryRemove takes them all at once, so a later mail opens a new
        // batch.
        await Task.Delay(EsperaTanda);

        // If the key is already gone, another pass took this batch; nothing is left to sort.
        if (!_porOrdenar.TryRemove(Clave(alias, usuario), out var tanda))
        {
            return;
        }

        var turno = _turnos.GetOrAdd(Clave(alias, usuario), _ => new SemaphoreSlim(1, 1));
        await turno.WaitAsync();
        try
        {
            using var scope = _scopes.CreateScope();
            scope.ServiceProvider.UsarEmpresaIA(alias);
            var ordenador = scope.ServiceProvider.GetRequiredService<IAgendaMailAutoOrden>();
            // A whole batch, across all mailboxes, gets three minutes; one failure stops the
            // remaining mailboxes in that batch.
            using var corte = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            foreach (var (buzon, ids) in tanda)
            {
                await ordenador.OrdenarNuevosAsync(alias, usuario, buzon, [.. ids.Keys], corte.Token);
            }
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Agenda · mail: Selrovik no pudo ordenar los mails nuevos.");
        }
        finally
        {
            turno.Release();
        }
    }

    /// Cierra los seguimientos que los mails entrados dan por respondidos y, si el usuario
    /// tiene suscripciones push, le avisa de cada respuesta.
    private static async Task CerrarSeguimientosAsync(IServiceProvider servicios, string alias, int usuario, List<MailEventoDTO> eventos, CancellationToken ct)
    {
        var entrados = eventos.Where(e => e.Tipo == MailEventoTipo.Nuevo && e.Buzon is not null && !string.IsNullOrEmpty(e.Mensaje?.ConversacionId)).ToList();
        if (entrados.Count == 0)
        {
            return;
        }

        var agenda = servicios.GetRequiredService<IAgendaService>();
        var push = servicios.GetRequiredService<SabioAPI.Services.WhatsApp.ICrmWebPushService>();
        foreach (var buzon in entrados.GroupBy(e => e.Buzon!))
        {
            // Conversations are deduplicated per mailbox so each follow-up is checked once even if
            // several replies arrived.
            var cerrados = await agenda.CerrarSeguimientosAsync(alias, usuario, buzon.Key, buzon.Select(e => e.Mensaje!.ConversacionId!).Distinct().ToList(), ct);
            if (cerrados.Count == 0 || !push.TieneSuscripciones(alias, usuario))
            {
                continue;
            }

            foreach (var cerrado in cerrados)
            {
                // With several replies in the same conversation, the notice points to the last one
                // in event order.
                var respuesta = buzon.Last(e => e.Mensaje!.ConversacionId == cerrado.Conversacion).Mensaje!;
                try
                {
                    await push.NotificarUsuarioAsync(
                        alias,
                        usuario,
                        (respuesta.De?.Direccion ?? "Alguien") + " te respondió",
                        cerrado.Titulo,
                        "/agenda?vista=mail&b=" + Uri.EscapeDataString(buzon.Key) + "&m=" + Uri.EscapeDataString(respuesta.Id),
                        "agenda-seguimiento-" + cerrado.Numero,
                        ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    MyLogger.logger.Warning(ex, "Agenda · mail: no salió el aviso de respuesta del seguimiento {Numero} (empresa {Alias})", cerrado.Numero, alias);
                }
            }
        }
    }

    private void Publicar(string alias, int usuario, MailEventoDTO evento)
    {
        if (!_oyentes.TryGetValue(Clave(alias, usuario), out var pestanias))
        {
            return;
        }

        foreach (var canal in pestanias.Values)
        {
            // TryWrite never waits; with DropOldest it does not fail for a full queue, and after
            // Cerrar completes a channel the write is just ignored.
            canal.Writer.TryWrite(evento);
        }
    }
}
