namespace RalbeTia.Sdk.Permissions;

/// <summary>Alcance de datos del usuario que habla con el agente.</summary>
public enum AgentScopeKind
{
    Indeterminado,
    Empresa,
    Vendedor,
    Cuenta,
}
