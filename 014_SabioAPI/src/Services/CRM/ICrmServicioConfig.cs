/*
 * Per-alias service config: a synchronous read paired with a cancellable asynchronous save of the
 * same DTO.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public interface ICrmServicioConfig
{
    CrmServicioConfigDTO Leer(string alias);
    Task GuardarAsync(string alias, CrmServicioConfigDTO config, CancellationToken ct = default);
}
