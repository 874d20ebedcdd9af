using RalbeTia.Sdk.Permissions;

namespace RalbeTia.Sdk.Core;

/// <summary>
/// Aporta una sección de contexto del usuario al prompt del turno (la empresa, el parque…);
/// null o vacío si no tiene nada que decir.
/// </summary>
public interface IAgentTurnContextProvider
{
    Task<string?> GetAsync(AgentPrincipal principal, IReadOnlyCollection<string> grantedCapabilities, CancellationToken cancellationToken);
}
