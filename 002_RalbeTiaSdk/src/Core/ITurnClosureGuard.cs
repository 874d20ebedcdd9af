using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Decide si un turno de investigación alcanza o si hay evidencia
/// barata todavía sin mirar. Corre una sola vez, antes del cierre, y
/// sólo cuando el turno no llegó a nada: no les toca el presupuesto a
/// los turnos que ya están bien.
/// </summary>
/// <remarks>
/// Existe porque un modelo con varios puntos de apoyo y todos hipótesis
/// tiende a elegir el más estructurado, no el que evidencia algo.
/// Preguntado de novo responde otra cosa, sin dato nuevo (medido). La
/// decisión no se le puede dejar al modelo; ver docs/multi_model_agent_strategy.md.
/// </remarks>
public interface ITurnClosureGuard
{
    /// <summary>
    /// The overload that also takes the final answer falls back to this one by default, so an
    /// implementation can supply only this version. The answer is then ignored.
    /// </summary>
    string? MotivoParaNoCerrar(
        AgentTurnRequest request,
        DateTimeOffset inicioTurno,
        IReadOnlyList<IAgentTool> toolset,
        TurnToolLog registro);

    /// <remarks>
    /// Con la respuesta final del turno, que el motor ya conoce al cerrar: así
    /// el guardia puede fijarse qué implica lo que se dijo y qué se hizo. Una
    /// declaración «pido un borrador» sin la llamada es distinta de un
    /// borrador pedido. Por defecto ignora la respuesta y usa la versión
    /// sin ella.
    /// </remarks>
    string? MotivoParaNoCerrar(
        AgentTurnRequest request,
        DateTimeOffset inicioTurno,
        IReadOnlyList<IAgentTool> toolset,
        TurnToolLog registro,
        string respuesta)
        => MotivoParaNoCerrar(request, inicioTurno, toolset, registro);
}
