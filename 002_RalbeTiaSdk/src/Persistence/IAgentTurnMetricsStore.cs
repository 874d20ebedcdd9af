using RalbeTia.Sdk.Events;

namespace RalbeTia.Sdk.Persistence;

/// <summary>
/// Destino del resumen por turno (dashboard y consumo): cada turno pide su sink, que junta los
/// eventos y escribe la línea al completarse.
/// </summary>
public interface IAgentTurnMetricsStore
{
    IAgentEventSink CreateSink(string sessionId, string turnId);
}
