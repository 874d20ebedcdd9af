namespace RalbeTia.Sdk.Core;

/// <summary>El manual (y la voz) del agente que encabeza el prompt de sistema; null si no hay.</summary>
public interface IAgentManualProvider
{
    Task<string?> GetManualAsync(CancellationToken cancellationToken);
}
