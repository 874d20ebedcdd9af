namespace RalbeTia.Sdk.Events;

/// <summary>A quién está destinado un evento del ciclo.</summary>
public enum AgentEventAudience
{
    User,
    All,
    Analytics,
    BusinessOnly,
    Client,
    Console,
    Debug,
    Frontend,
    LedClientAndPersist,
    PortalOnly,
}
