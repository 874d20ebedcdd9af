/*
 * Builds a draft from an origin DTO and then sends a request; only sending takes a cancellation
 * token, and that token has no default.
 */
using QuataTia.DTOs.Comprobantes;

namespace SabioAPI.Services.Comprobantes;

public interface IComprobanteMailVistaPreviaService
{
    Task<ComprobanteMailBorradorDTO> BorradorAsync(ComprobanteMailOrigenDTO origen);
    Task<ComprobanteMailEnviadoDTO> EnviarAsync(ComprobanteMailEnviarDTO request, CancellationToken ct);
}
