/*
 * GuardarAsync takes a config DTO but returns the same settings type that AjustesAsync returns, so
 * callers can use the saved result directly.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM.AgentesIA;

public interface ICrmAgentesIAService
{
    Task<CrmAgentesIAAjustesDTO> AjustesAsync(string alias, CancellationToken ct = default);
    Task<CrmAgentesIAAjustesDTO> GuardarAsync(string alias, CrmAgentesIAConfigDTO config, CancellationToken ct = default);
}
