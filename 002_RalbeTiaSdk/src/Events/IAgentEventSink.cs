namespace RalbeTia.Sdk.Events;

/// <summary>
/// Destino de los eventos de un turno (canal, métricas, run persistido…). El
/// <see cref="AgentEventEmitter"/> llama a <see cref="WriteAsync"/> por cada evento y a
/// <see cref="CompleteAsync"/> al cerrar el turno.
/// </summary>
public interface IAgentEventSink
{
    ValueTask WriteAsync(AgentEvent agentEvent, CancellationToken cancellationToken);

    /// <summary>Cierre del turno; un sink sin nada que cerrar no lo implementa.</summary>
    ValueTask CompleteAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
