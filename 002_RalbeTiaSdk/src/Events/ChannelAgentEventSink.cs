using System.Threading.Channels;

namespace RalbeTia.Sdk.Events;

/// <summary>
/// Publica los eventos en un <see cref="Channel{T}"/> unbounded de un solo lector y un
/// solo escritor.
/// </summary>
public sealed class ChannelAgentEventSink : IAgentEventSink
{
    /// <summary>
    /// SingleWriter holds only while one emitter writes to this sink; its gate keeps writes from
    /// overlapping. Unbounded means WriteAsync never waits for the reader.
    /// </summary>
    private readonly Channel<AgentEvent> _channel = Channel.CreateUnbounded<AgentEvent>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = true,
    });

    /// <summary>Lector del canal.</summary>
    public ChannelReader<AgentEvent> Reader => _channel.Reader;

    public ValueTask WriteAsync(AgentEvent agentEvent, CancellationToken cancellationToken)
    {
        return _channel.Writer.WriteAsync(agentEvent, cancellationToken);
    }

    public ValueTask CompleteAsync(CancellationToken cancellationToken)
    {
        // TryComplete lets a second completion pass silently; events already queued stay readable
        // until the reader drains them.
        _channel.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }
}
