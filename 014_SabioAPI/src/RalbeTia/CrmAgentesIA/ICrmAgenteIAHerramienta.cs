using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.CrmAgentesIA;

/// <summary>
/// Herramienta opt-in del <c>agent.crm-agente</c>. El despacho LLM la enruta como
/// <see cref="IAgentTool"/> por su <see cref="AgentTool.Name"/> técnico (<c>snake_case</c>);
/// la etiqueta del catálogo vive en <see cref="AgentTool.DisplayName"/>.
/// </summary>
public interface ICrmAgenteIAHerramienta : IAgentTool
{
    /// <summary>
    /// Per-tool key, kept separate from the snake_case Name that LLM dispatch routes on.
    /// </summary>
    string Clave { get; }
    /// <summary>
    /// Purposes the tool declares. The collection is read-only to consumers.
    /// </summary>
    IReadOnlyCollection<string> Propositos { get; }
}
