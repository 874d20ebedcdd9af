using System.Collections.Generic;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Init;

/// <summary>
/// Un chequeo del init, en una línea de log: el operador abre el log y ve QUÉ salió mal.
/// </summary>
public sealed record InitCheck(string Name, bool Ok, string Detail);

/// <summary>
/// Lo que el init le entrega al runtime: capacidades concedidas, tools del turno, tools denegadas con
/// su motivo, system prompt, chequeos y si el turno quedó degradado.
/// </summary>
public sealed record TurnInitResult(
    IReadOnlySet<string> GrantedCapabilities,
    IReadOnlyList<IAgentTool> Toolset,
    IReadOnlyList<(string Tool, string Reason)> DeniedTools,
    string SystemPrompt,
    IReadOnlyList<InitCheck> Checks,
    bool Degraded)
{
    /// <summary>
    /// Tools que además se les entregan a los especialistas. Vacía por defecto.
    /// </summary>
    public IReadOnlyList<IAgentTool> ToolsetParaEspecialistas { get; init; } = [];
}
