/*
 * Per-alias configuration: a synchronous read, a cancellable save, a boolean check on an agent
 * number, and a channel lookup that may return null.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM.AgentesIA;

public interface ICrmAgentesIAConfig
{
    CrmAgentesIAConfigDTO Leer(string alias);
    Task GuardarAsync(string alias, CrmAgentesIAConfigDTO config, CancellationToken ct = default);
    bool EsAgenteIA(string alias, int agenteCrm);
    CrmAgenteIADTO? DelCanal(string alias, string canal);
}
