using System.Runtime.CompilerServices;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Events;

namespace SabioAPI.RalbeTia;

/// <summary>Una <b>corrida</b> del agente: el turno que se dispara en segundo plano y al que se conectan en vivo todos los que
/// pidan el mismo resultado.
///
/// <para>El "bus" es intencionalmente chiquito: una lista de eventos del turno + un contador de oyentes + una señal que salta a cada
/// evento nuevo. Cada suscriptor lee la lista a su propio ritmo usando su propio índice, así que alcanza con un solo "despertador"
/// compartido: no hace falta un canal de eventos por suscriptor.</para>
///
/// <para>La cantidad de oyentes no decide la vida de la corrida: aunque todos se desconecten, la corrida sigue.</para>
/// </summary>
public sealed partial class RalbeTiaRun : IAgentEventSink
{
    /// <summary>Tope de eventos guardados en memoria; pasado este, solo se guardan los que no son exclusivos de negocio.</summary>
    private const int TopeEventos = 10_000;

    /// <summary>Tope duro sin distinción: pasado este no se guarda ningún evento más.</summary>
    private const int TopeDuro = 40_000;

    private readonly List<AgentEvent> _eventos = [];
    private readonly Lock _candado = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Continuations run asynchronously so completing a task inside the lock never runs a waiting
    /// reader's code on the writer's thread.
    /// </summary>
    private readonly TaskCompletionSource _finalizado = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _oyentes;
    private TaskCompletionSource _señal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal RalbeTiaRun(string runId, string aliasEmpresa, string usuario, string sessionId, string turnId, string pregunta)
    {
        RunId = runId;
        AliasEmpresa = aliasEmpresa;
        Usuario = usuario;
        SessionId = sessionId;
        TurnId = turnId;
        Pregunta = pregunta;
        Inicio = DateTimeOffset.UtcNow;
    }

    /// <summary>Llave de la corrida.</summary>
    public string RunId { get; }

    public string AliasEmpresa { get; }
    public string Usuario { get; }
    public string SessionId { get; }
    public string TurnId { get; }
    public string Pregunta { get; }
    public DateTimeOffset Inicio { get; }

    /// <summary>De dónde salió el turno. Lo fija quien crea la corrida.</summary>
    public OrigenDelTurno Origen { get; internal set; }

    /// <summary>La bandeja de resultados de esta corrida; se cierra al cerrar la corrida. null si no se asignó ninguna.</summary>
    public BandejaDeLaCorrida Bandeja { get; internal set; }

    /// <summary>Se completa cuando el turno terminó (exitoso, fallido o cancelado) y la corrida se cerró por sí sola.</summary>
    public Task Finalizado => _finalizado.Task;

    /// <summary>Último paso reportado: el texto de la llamada a herramienta más reciente, o la descripción del último paquete de
    /// herramienta, sin contar los eventos exclusivos de negocio. null si todavía no hay ninguno.</summary>
    public string UltimoPaso
    {
        get
        {
            lock (_candado)
            {
                for (int i = _eventos.Count - 1; i >= 0; i--)
                {
                    AgentEvent e = _eventos[i];
                    // BusinessOnly events are skipped so the last visible step is reported.
                    if (e.Audience == AgentEventAudience.BusinessOnly)
                        continue;
                    if (e.Type == AgentEventType.ToolCall && !string.IsNullOrWhiteSpace(e.Text))
                        return e.Text;
                    if (e.Type == AgentEventType.ToolStart && e.Facts?.GetValueOrDefault("descripcion") is { } d && d.ToString() is { Length: > 0 } texto)
                        return texto;
                }
                return null;
            }
        }
    }

    /// <summary>Texto final de la respuesta: el del último <see cref="AgentEventType.AssistantResult"/> recibido, o null si todavía no hay.</summary>
    public string Respuesta
    {
        get
        {
            lock (_candado)
                return _eventos.LastOrDefault(e => e.Type == AgentEventType.AssistantResult)?.Text;
        }
    }

    /// <summary>Cuándo se cerró la corrida. Nulo mientras sigue.</summary>
    public DateTimeOffset? Fin { get; private set; }

    /// <summary>Si la corrida ya se cerró.</summary>
    public bool Terminado => Fin.HasValue;

    /// <summary>Si se pidió cancelar la corrida.</summary>
    public bool Cancelado { get; private set; }

    /// <summary>Si se cortó por error, y por cuál: el mensaje del último evento de error recibido.</summary>
    public string Falla { get; private set; }

    /// <summary>Cuántas conexiones están mirando esta corrida en este momento. No decide su vida.</summary>
    public int Oyentes => Volatile.Read(ref _oyentes);

    /// <summary>Si la corrida terminó sin nadie mirándola.</summary>
    public bool TerminoSinOyentes { get; internal set; }

    /// <summary>
    /// The count is kept with atomic operations outside the lock. It is informational only and
    /// never closes the run.
    /// </summary>
    internal void EntraOyente() => Interlocked.Increment(ref _oyentes);
    internal void SaleOyente() => Interlocked.Decrement(ref _oyentes);

    /// <summary>Cuántos eventos están guardados hasta ahora (los acota <see cref="TopeDuro"/>).</summary>
    public int Cantidad
    {
        get
        {
            lock (_candado)
                return _eventos.Count;
        }
    }

    /// <summary>Token que se cancela al cancelar la corrida.</summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>Cancela el token de la corrida y la marca como <see cref="Cancelado"/>.</summary>
    public void Cancelar()
    {
        // The flag is set before cancelling so code reacting to the token already sees Cancelado
        // as true.
        Cancelado = true;
        try { _cts.Cancel(); }
        catch (ObjectDisposedException) { /* ya cerrada */ }
    }

    /// <inheritdoc />
    public ValueTask WriteAsync(AgentEvent agentEvent, CancellationToken cancellationToken)
    {
        lock (_candado)
        {
            int n = _eventos.Count;
            // Below TopeEventos every event is kept. Between TopeEventos and TopeDuro only events
            // not marked BusinessOnly are kept. At TopeDuro nothing more is kept. With 10,000
            // stored, a BusinessOnly event is dropped and a general one is added.
            bool guardar = n < TopeEventos || (n < TopeDuro && agentEvent.Audience != AgentEventAudience.BusinessOnly);
            if (guardar)
                _eventos.Add(agentEvent);
            // The error is recorded even when the event itself was dropped for the caps, and a
            // later error overwrites an earlier one.
            if (agentEvent.Type == AgentEventType.Error)
                Falla = agentEvent.Facts?.GetValueOrDefault("mensaje")?.ToString() ?? agentEvent.Text ?? "error";
            // Readers are woken even if nothing was stored; they re-read, find nothing new and
            // wait on the fresh signal.
            Señalar();
        }

        // The callback is invoked outside the lock so a slow or re-entrant handler cannot block
        // writers or readers.
        AlEvento?.Invoke(this, agentEvent);
        return ValueTask.CompletedTask;
    }

    /// <summary>Si está puesta, se invoca con cada evento recibido, fuera del candado.</summary>
    public Action<RalbeTiaRun, AgentEvent> AlEvento { get; set; }

    /// <inheritdoc />
    public ValueTask CompleteAsync(CancellationToken cancellationToken)
    {
        Cerrar();
        return ValueTask.CompletedTask;
    }

    /// <summary>Marca el fin de la corrida, despierta a los lectores pendientes, cierra la bandeja y completa <see cref="Finalizado"/>.</summary>
    internal void Cerrar()
    {
        lock (_candado)
        {
            // Repeated closes keep the first end time.
            Fin ??= DateTimeOffset.UtcNow;
            // Waking readers lets those at the end of the list see Terminado and finish.
            Señalar();
        }

        // These run outside the lock. TrySetResult makes a second close a no-op for Finalizado.
        Bandeja?.Cerrar();
        _finalizado.TrySetResult();
    }

    /// <summary>Va recorriendo los eventos en el orden en que se guardaron, partiendo de <paramref name="desde"/>, y se queda esperando
    /// si todavía hay corrida: así un oyente que se conecta a la mitad alcanza a ver lo que ya pasó y luego lo de en vivo, sin perderse
    /// nada. Termina cuando el turno ya terminó y el oyente ya llegó al final de la lista.</summary>
    public async IAsyncEnumerable<AgentEvent> LeerDesdeAsync(int desde, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        Task señal = null;
        // A negative start is treated as zero. A start beyond the end simply waits until the list
        // reaches it.
        int cursor = Math.Max(0, desde);
        while (true)
        {
            (List<AgentEvent> nuevos, señal) = Tomar(cursor);
            if (nuevos.Count > 0)
            {
                // The cursor advances by the copied count, so each reader has its own position and
                // no event is yielded twice.
                cursor += nuevos.Count;
                foreach (AgentEvent e in nuevos)
                    yield return e;
                continue;
            }

            if (señal is null)
                yield break;                         // el turno terminó y este oyente ya recibió todo

            // The signal was taken under the lock at the same moment the list was found exhausted,
            // so any event added after that check completes this very task and the reader wakes; a
            // fresh signal fetched after the lock could miss it.
            await señal.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private (List<AgentEvent> Nuevos, Task Señal) Tomar(int cursor)
    {
        lock (_candado)
        {
            if (cursor < _eventos.Count)
                return ([.. _eventos.GetRange(cursor, _eventos.Count - cursor)], null);

            // A null signal tells the reader to stop. It is only returned once the reader has
            // caught up and the run is Terminado.
            return Terminado
                ? ([], null)
                : ([], _señal.Task);
        }
    }

    /// <summary>Despierta a todos los que están esperando turno para leer, y deja lista una nueva señal para el siguiente.</summary>
    private void Señalar()
    {
        // The current task is swapped for a new one before completing it, so a reader that wakes
        // and immediately calls Tomar gets the new, still-pending signal rather than the one
        // already fired.
        TaskCompletionSource despierta = _señal;
        _señal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        despierta.TrySetResult();
    }

    /// <summary>Suelta la fuente de cancelación de la corrida.</summary>
    internal void Liberar()
    {
        try { _cts.Dispose(); }
        catch (ObjectDisposedException) { /* ya la dispusieron */ }
    }
}
