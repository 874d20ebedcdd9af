namespace SabioAPI.RalbeTia.CrmAgentesIA;

/// <summary>
/// Constantes de capacidad del <c>agent.crm-agente</c> — cadenas públicas vendidas.
/// Faltar <see cref="Agente"/> es lo que mata el echo (<c>AgenteSinCapacidad</c>,
/// mismo mecanismo que WHAPI).
/// </summary>
public static class CrmAgenteIACapacidades
{
    /// <summary>Capacidad obligatoria del agente único del CRM.</summary>
    public const string Agente = "agent.crm-agente";
}
