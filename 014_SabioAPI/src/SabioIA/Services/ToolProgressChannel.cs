/*
 * Carries tool progress events from any number of producers to one consumer through an unbounded
 * channel.
 */
using System.Threading.Channels;

namespace SabioAPI.SabioIA.Services
{
    public sealed class ToolProgressEvent
    {
        public string Type { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Tool { get; init; } = string.Empty;
        public long? DurationMs { get; init; }
    }

    public sealed class ToolProgressChannel
    {
        /// <summary>
        /// Unbounded means writes never wait or drop; SingleReader promises only one concurrent
        /// reader.
        /// </summary>
        public Channel<ToolProgressEvent> Events { get; } = Channel.CreateUnbounded<ToolProgressEvent>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    }
}
