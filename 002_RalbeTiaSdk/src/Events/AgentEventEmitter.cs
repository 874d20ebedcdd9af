using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace RalbeTia.Sdk.Events;

/// <summary>
/// Emitter por turno que entrega cada <see cref="AgentEvent"/> a todos sus sinks.
/// <para>
/// Un sink que falla NO rompe el emitter ni al resto: se registra y el turno sigue. La
/// tolerancia vive acá y no en cada sink.
/// </para>
/// </summary>
public sealed class AgentEventEmitter
{
    /// <summary>
    /// Sinks are called in list order for every event, so a slow sink delays the ones after it and
    /// the next event.
    /// </summary>
    private readonly IReadOnlyList<IAgentEventSink> _sinks;
    private readonly ILogger? _logger;
    private readonly bool _cuentaTarjetas;
    /// <summary>
    /// Serialises EmitAsync so Seq increments and sink writes keep one order even when emits
    /// overlap; CompleteAsync does not take this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private long _seq;

    // Cuántas tarjetas de propuesta emitió ESTA llamada del agente. Un AsyncLocal y no un
    // campo del emitter: cada llamada del agente abre su propio contador con
    // ContarTarjetasDeLaLlamada y lo comparten todos los emitters de esa cadena.
    // Nace en null: sin un contador abierto no se cuenta nada.
    private static readonly AsyncLocal<StrongBox<int>?> TarjetasDeLaLlamada = new();

    /// <summary>Abre el contador de tarjetas de propuesta de esta llamada del agente.</summary>
    public static StrongBox<int> ContarTarjetasDeLaLlamada()
    {
        StrongBox<int> contador = new();

        // The counter lives in the current async flow, so emits awaited from this call see it,
        // while flows started before this call keep whatever counter they had.
        TarjetasDeLaLlamada.Value = contador;

        return contador;
    }

    /// <summary>
    /// Pass cuentaTarjetas false for emitters whose ProposalReady events must not count toward the
    /// call's card total.
    /// </summary>
    public AgentEventEmitter(string sessionId, string turnId, IReadOnlyList<IAgentEventSink> sinks,
        ILogger? logger = null, bool cuentaTarjetas = true)
    {
        SessionId = sessionId;
        TurnId = turnId;
        _sinks = sinks;
        _logger = logger;
        _cuentaTarjetas = cuentaTarjetas;
    }

    public string SessionId { get; }

    public string TurnId { get; }

    /// <summary>
    /// Emite UN evento a todos los sinks, con su <see cref="AgentEvent.Seq"/> asignado y la
    /// sesión/turno del emitter.
    /// </summary>
    public async Task EmitAsync(AgentEvent agentEvent, CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before anything is counted or numbered, so a cancelled
        // event leaves no gap in Seq.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // ANTES de contar el Seq: si no hay sink el evento no se entrega y numerarlo
            // dejaría un hueco en la secuencia.
            if (_sinks.Count == 0)
            {
                return;
            }

            // Una propuesta cuenta como tarjeta salvo que sus hechos digan explícitamente
            // que no quedó preparada.
            if (_cuentaTarjetas && agentEvent.Type == AgentEventType.ProposalReady)
            {
                StrongBox<int>? contador = TarjetasDeLaLlamada.Value;

                // Only a bool false under "preparado" stops the count; a missing key, null or a
                // string such as "false" still counts as a card.
                object? preparado = agentEvent.Facts?.GetValueOrDefault("preparado");

                if (contador != null && (preparado is not bool encolada || encolada))
                {
                    // Interlocked because several emitters in the same flow can share one counter
                    // while each holds only its own gate.
                    Interlocked.Increment(ref contador.Value);
                }
            }

            // A fresh copy so the caller's event is never mutated and the emitter's session, turn
            // and Seq always win. Timestamp is kept, so it marks creation, not emission.
            AgentEvent stored = new()
            {
                SessionId = SessionId,
                TurnId = TurnId,
                Seq = ++_seq,
                Timestamp = agentEvent.Timestamp,
                Type = agentEvent.Type,
                Audience = agentEvent.Audience,
                Text = agentEvent.Text,
                Facts = agentEvent.Facts,
            };

            foreach (IAgentEventSink sink in _sinks)
            {
                try
                {
                    await sink.WriteAsync(stored, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger?.LogWarning(exception, "Sink de eventos {Sink} falló al escribir el evento {Seq}.",
                        sink.GetType().Name, stored.Seq);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Emite un evento de HECHO (sin texto).
    /// </summary>
    public Task EmitFactAsync(
        AgentEventType type,
        Dictionary<string, object?>? facts,
        CancellationToken cancellationToken,
        AgentEventAudience audience = AgentEventAudience.User)
    {
        return EmitAsync(AgentEvent.Fact(type, facts, audience), cancellationToken);
    }

    /// <summary>
    /// Emite un evento de hecho que además lleva el TEXTO destinado a Pulso etiquetado.
    /// Viaja en <see cref="AgentEvent.Text"/> y NO dentro de <see cref="AgentEvent.Facts"/>:
    /// los hechos quedan solo para los datos.
    /// </summary>
    public Task EmitGeneratedAsync(
        AgentEventType type,
        string text,
        CancellationToken cancellationToken,
        Dictionary<string, object?>? facts = null,
        AgentEventAudience audience = AgentEventAudience.User)
    {
        return EmitAsync(AgentEvent.Generated(type, text, facts, audience), cancellationToken);
    }

    /// <summary>
    /// Cierra el stream de todos los sinks al terminar el turno; un sink que falla al
    /// cerrar no impide cerrar al resto.
    /// </summary>
    public async Task CompleteAsync(CancellationToken cancellationToken)
    {
        foreach (IAgentEventSink sink in _sinks)
        {
            try
            {
                await sink.CompleteAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger?.LogWarning(exception, "Sink de eventos {Sink} falló al cerrar.", sink.GetType().Name);
            }
        }
    }
}
