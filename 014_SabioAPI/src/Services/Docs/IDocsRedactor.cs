/*
 * A single cancellable call that turns a rewrite request DTO into its response DTO.
 */
using QuataTia.DTOs.Docs;

namespace SabioAPI.Services.Docs;

public interface IDocsRedactor
{
    Task<DocsReescribirRespuestaDTO> ReescribirAsync(DocsReescribirDTO pedido, CancellationToken ct = default);
}
