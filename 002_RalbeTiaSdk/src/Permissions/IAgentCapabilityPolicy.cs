namespace RalbeTia.Sdk.Permissions;

/// <summary>
/// Decide cuáles de las capacidades pedidas por las herramientas concede el usuario del turno.
/// Un conjunto vacío niega todo.
/// </summary>
public interface IAgentCapabilityPolicy
{
    Task<IReadOnlySet<string>> ResolveGrantedAsync(IReadOnlyCollection<string> capabilities, CancellationToken cancellationToken);
}
