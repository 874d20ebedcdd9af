using Microsoft.AspNetCore.Http;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;
using SabioAPI.Services.Diagnostics;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Turnos del agente corriendo aparte del request: la pregunta se acepta, se
/// devuelve el <c>runId</c> y el trabajo sigue. El <c>Task</c> del turno corre
/// fuera del <c>HttpResponse</c>, de modo que el cliente puede perder el
/// transporte sin perder el turno.
///
/// El CONTEXTO HTTP se CLONA antes de soltarlo: el <c>HttpContext</c> del request
/// muere con la respuesta, y el turno lo lee desde su propio
/// <c>RequestServices</c>/<c>HttpContextAccessor</c>, que apuntan al
/// <c>ServiceProvider</c> del SCOPE del turno.
/// </summary>
public sealed class RalbeTiaRunStore
{
    /// <summary>
    /// Finished runs stay 15 minutes so the browser can still collect their events; Purgar measures
    /// this from Fin.
    /// </summary>
    private static readonly TimeSpan RetencionTerminado = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A run that finished with no listeners stays 12 hours, so a user who closed the tab can still
    /// find the answer later.
    /// </summary>
    private static readonly TimeSpan RetencionSinOyentes = TimeSpan.FromHours(12);
    /// <summary>
    /// A run still unfinished 2 hours after Inicio is taken as stuck: Purgar cancels it, closes it
    /// and drops it.
    /// </summary>
    private static readonly TimeSpan RetencionVivo = TimeSpan.FromHours(2);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<RalbeTiaRunStore> _logger;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RalbeTiaRun> _runs
        = new(StringComparer.Ordinal);

    /// <summary>Tope de turnos vivos por usuario; los turnos de fondo no cuentan.</summary>
    private const int MaxVivosPorUsuario = 4;

    public RalbeTiaRunStore(IServiceScopeFactory scopes, ILogger<RalbeTiaRunStore> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>
    /// Lanza el turno y responde YA: fire-and-forget. <paramref name="trabajo"/>
    /// lo hace el autor; el store añade el sumidero del propio run, le da un scope
    /// de vida propia y reinyecta un HttpContext clonado para que el turno alcance
    /// el <c>RequestServices</c> de su scope.
    /// <para><paramref name="alTerminar"/> corre al final del turno, con el scope
    /// todavía vivo, también cuando el cliente ya se fue.</para></summary>
    public RalbeTiaRun Iniciar(
        string aliasEmpresa, string usuario, string sessionId, string turnId, string pregunta,
        HttpContext? contextoOriginal,
        IReadOnlyList<IAgentEventSink> sinksExtra,
        Func<IServiceProvider, AgentEventEmitter, CancellationToken, Task> trabajo,
        Func<IServiceProvider, RalbeTiaRun, Task>? alTerminar = null,
        OrigenDelTurno? origen = null,
        BandejaDeLaCorrida? bandeja = null)
    {
        // Each new run first sweeps out expired entries, so the dictionary stays bounded without a
        // timer.
        Purgar();
        // Clone now, while the request is alive; the original HttpContext must not be touched once
        // the response is sent.
        var contexto = Clonar(contextoOriginal);
        var run = new RalbeTiaRun(Guid.NewGuid().ToString("N"), aliasEmpresa, usuario,
            sessionId, turnId, pregunta)
        {
            // El origen lleva su propio clon del contexto.
            Origen = origen is null ? null : origen with { Contexto = Clonar(contexto) },
            Bandeja = bandeja,
        };
        // The run is registered before the task starts, so Obtener and VivoDeSesion find it even
        // if the client polls at once.
        _runs[run.RunId] = run;

        // The run itself is the first sink, so every event is kept for pickup whatever the extra
        // sinks do.
        var sinks = new List<IAgentEventSink> { run };
        sinks.AddRange(sinksExtra);
        var emitter = new AgentEventEmitter(sessionId, turnId, sinks);

        // El Task del turno nace con la respuesta ya enviada, y ExecutionContext.Flow
        // propagaría AsyncLocal del request. Cortado, queda SOLO lo que sembró el store.
        using var separado = ExecutionContext.SuppressFlow();
        // Not awaited on purpose; the method returns the run while the turn continues. Passing
        // CancellationToken.None means the task always starts; cancellation goes through
        // run.Token.
        _ = Task.Run(async () =>
        {
            // El scope vive lo que viva el TURNO, no el request.
            var scope = _scopes.CreateScope();
            try
            {
                if (contexto is not null)
                {
                    // Pointing RequestServices at the turn scope keeps services resolved through
                    // the context valid after the request scope is disposed.
                    contexto.RequestServices = scope.ServiceProvider;
                    // El HttpContextAccessor del scope apunta al contexto clonado: el del
                    // request ya no vale cuando el turno corre fuera de él.
                    var accessor = scope.ServiceProvider.GetService<IHttpContextAccessor>();
                    if (accessor is not null) accessor.HttpContext = contexto;
                }
                // run.Token is the only cancellation the turn sees; the request's abort token is
                // not passed in.
                await trabajo(scope.ServiceProvider, emitter, run.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelar o cerrar la pestaña no es un error: el turno quedó cortado.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "El turno {TurnId} del agente terminó con error", turnId);
            }
            finally
            {
                try
                {
                    // CancellationToken.None makes completion run even when the turn was
                    // cancelled, so listeners always get the end of the stream.
                    await emitter.CompleteAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "No se pudo cerrar el emisor del turno {TurnId}", turnId);
                }
                // Cerrar comes before TerminoSinOyentes and before the failure note, so Purgar and
                // readers see a finished run with Fin set.
                run.Cerrar();
                // Un turno que terminó sin nadie escuchando se retiene más tiempo.
                run.TerminoSinOyentes = run.Oyentes == 0 && !run.Cancelado;
                var falla = run.Falla;
                // A cancelled turn is never recorded as a failure, even if it carries one.
                if (falla is not null && !run.Cancelado)
                    AnotarFalla(scope.ServiceProvider, contexto, run, falla);
                if (alTerminar is not null)
                {
                    try
                    {
                        // El scope sigue vivo aquí: el cierre usa los servicios del turno.
                        await alTerminar(scope.ServiceProvider, run).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Falló el cierre del turno {TurnId}", turnId);
                    }
                }
                // The scope is disposed only after alTerminar, so the closing step can still use
                // the turn's services.
                scope.Dispose();
            }
        }, CancellationToken.None);
        return run;
    }

    /// <summary>Deja constancia de la falla de un turno en los eventos: en el del usuario
    /// interno si el contexto lo identifica, si no en los del sistema de la empresa.</summary>
    private static void AnotarFalla(IServiceProvider sp, HttpContext? contexto, RalbeTiaRun run, string falla)
    {
        var eventos = sp.GetRequiredService<EventosEnLogs>();
        var pregunta = run.Pregunta.Trim();
        // The question is trimmed and cut at 500 characters, with "..." added, so a long prompt
        // cannot blow up the event text.
        var texto = $"Un turno de Selrovik se cortó: {falla} Preguntó {run.Usuario}: «{(pregunta.Length <= 500 ? pregunta : pregunta[..500] + "...")}». "
            + $"Turno {run.TurnId}.";
        if (EventosEnLogs.Interno(contexto) is { } interno)
        {
            eventos.Anotar(interno.Item1, interno.Item2, "HAYEKFALLA", texto, "turno", null);
            return;
        }
        eventos.AnotarDelSistema(run.AliasEmpresa, "HAYEKFALLA", texto, "turno", null);
    }

    public RalbeTiaRun? Obtener(string runId, string aliasEmpresa, string usuario)
    {
        // Blank ids are rejected before the lookup; a run owned by another company or user returns
        // null, not an error.
        if (string.IsNullOrWhiteSpace(runId) || !_runs.TryGetValue(runId, out var run))
            return null;
        return EsDe(run, aliasEmpresa, usuario) ? run : null;
    }

    /// <summary>
    /// El turno vivo de una sesión, para retomarlo al reabrirla.
    /// </summary>
    public RalbeTiaRun? VivoDeSesion(string aliasEmpresa, string usuario, string sessionId)
        => _runs.Values.FirstOrDefault(r => !r.Terminado && EsDe(r, aliasEmpresa, usuario)
                                          && string.Equals(r.SessionId, sessionId, StringComparison.Ordinal));

    /// <summary>Los RECIENTES de una sesión (o de todas, sin <paramref name="sessionId"/>),
    /// vivos y ya terminados, en orden de inicio.</summary>
    public IReadOnlyList<RalbeTiaRun> Recientes(string aliasEmpresa, string usuario, string sessionId = null)
    {
        Purgar();
        // An empty sessionId returns the user's runs from every session.
        return _runs.Values
            .Where(r => EsDe(r, aliasEmpresa, usuario))
            .Where(r => string.IsNullOrWhiteSpace(sessionId)
                        || string.Equals(r.SessionId, sessionId, StringComparison.Ordinal))
            .OrderBy(r => r.Inicio)
            .ToList();
    }

    /// <summary>La corrida por su id de turno.</summary>
    public RalbeTiaRun? PorTurno(string turnId)
        => string.IsNullOrWhiteSpace(turnId) ? null : _runs.Values.FirstOrDefault(r => r.TurnId == turnId);

    /// <summary>Los turnos vivos de un usuario, todos contados.</summary>
    public int Vivos(string aliasEmpresa, string usuario)
        => _runs.Values.Count(r => !r.Terminado && EsDe(r, aliasEmpresa, usuario));

    /// <summary>
    /// ¿Llegó el usuario al tope de turnos vivos? Los turnos de fondo no cuentan.
    /// </summary>
    public bool LlegoAlTope(string aliasEmpresa, string usuario)
    {
        Purgar();
        // Origin "fondo" is excluded, so background turns never use up the user's 4 live slots;
        // Vivos counts them too.
        return _runs.Values.Count(r => !r.Terminado && EsDe(r, aliasEmpresa, usuario)
                                     && r.Origen?.Disparo != "fondo") >= MaxVivosPorUsuario;
    }

    /// <summary>
    /// Clon ligero del contexto: método, esquema, host, path y query, la identidad,
    /// el identificador de rastreo y los encabezados del request. El cuerpo no se copia.
    /// </summary>
    public static DefaultHttpContext? Clonar(HttpContext? original)
    {
        if (original is null) return null;
        // User is shared by reference, not deep-copied; the request body is never copied, so the
        // turn cannot read it.
        var copia = new DefaultHttpContext { User = original.User };
        copia.TraceIdentifier = original.TraceIdentifier;
        copia.Request.Method = original.Request.Method;
        copia.Request.Scheme = original.Request.Scheme;
        copia.Request.Host = original.Request.Host;
        copia.Request.PathBase = original.Request.PathBase;
        copia.Request.Path = original.Request.Path;
        copia.Request.QueryString = original.Request.QueryString;
        // Headers are copied one by one so the clone keeps Authorization and the others after the
        // original request is gone.
        foreach (var h in original.Request.Headers)
            copia.Request.Headers[h.Key] = h.Value;
        return copia;
    }

    /// <summary>
    /// Company and user match ignoring case, so differently cased claims still find the same runs.
    /// </summary>
    private static bool EsDe(RalbeTiaRun run, string aliasEmpresa, string usuario)
        => string.Equals(run.AliasEmpresa, aliasEmpresa, StringComparison.OrdinalIgnoreCase)
           && string.Equals(run.Usuario, usuario, StringComparison.OrdinalIgnoreCase);

    /// <summary>Recorta la memoria: lo terminado se guarda `RetencionTerminado`
    /// para que el navegador lo recupere, y lo que terminó sin oyentes se guarda
    /// más tiempo (`RetencionSinOyentes`). Los vivos viven hasta un tope propio: si
    /// algo los dejó sin cerrar, se cancelan y se cierran.</summary>
    private void Purgar()
    {
        var ahora = DateTimeOffset.UtcNow;
        foreach (var (id, run) in _runs)
        {
            var purgar = run.Terminado
                ? ahora - run.Fin!.Value > (run.TerminoSinOyentes ? RetencionSinOyentes : RetencionTerminado)
                : ahora - run.Inicio > RetencionVivo;
            // When TryRemove fails, another caller is already purging this run, so it is skipped
            // and never released twice.
            if (!purgar || !_runs.TryRemove(id, out _)) continue;
            if (!run.Terminado)
            {
                _logger.LogWarning(
                    "Turno {TurnId} del agente purgado sin cerrar tras {Horas}h",
                    run.TurnId, RetencionVivo.TotalHours);
                // Cancel before close, so work still running sees the token fire before the run is
                // marked finished.
                run.Cancelar();
                run.Cerrar();
            }
            run.Liberar();
        }
    }
}
