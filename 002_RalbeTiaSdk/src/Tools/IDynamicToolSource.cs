namespace RalbeTia.Sdk.Tools;

/// <summary>
/// Origen de herramientas que no se registran al arrancar sino que se descubren (p. ej. las de
/// un servidor MCP). <see cref="AgentToolRegistry.EnsureDynamicToolsAsync"/> las suma al turno.
/// </summary>
public interface IDynamicToolSource
{
    Task<IReadOnlyList<IAgentTool>> GetToolsAsync(CancellationToken cancellationToken);
}
