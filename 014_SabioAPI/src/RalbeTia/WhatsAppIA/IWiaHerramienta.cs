using RalbeTia.Sdk.Tools;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>
/// Herramienta opt-in del <c>agent.whatsapp-ia</c> — el sustituto del <c>agente.js</c> que
/// inyectaba en el claude.py. El despacho LLM la enruta como <see cref="IAgentTool"/>.
///
/// El catálogo está resuelto — el antiguo despliegue de tablas (<c>whatsapp_ia_tool</c>) se descartó porque
/// traía trampas que no se ven desde afuera: el estado se leía con <c>STRING_AGG WITHIN
/// GROUP (ORDER BY …)</c> sobre una tabla que carga con el SDK y reutiliza ids, de modo
/// que intercambiaban los estados; valores de columna que no están en ninguna FK ni en el filtro
/// biyectivo del arranque giraban en vacío;
/// y tools con el parámetro duplicado rompen la conversacion en la tool.
/// </summary>
public interface IWiaHerramienta : IAgentTool
{
    /// <summary>
    /// Key for the opt-in tool. The routing name stays the IAgentTool Name.
    /// </summary>
    string Clave { get; }
}
