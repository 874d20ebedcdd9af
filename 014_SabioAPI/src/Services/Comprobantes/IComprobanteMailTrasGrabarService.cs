/*
 * Lists mail destinations for an asiento number, then sends through a request DTO; neither call
 * takes an alias or a token.
 */
using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Services.Comprobantes;

public interface IComprobanteMailTrasGrabarService
{
    Task<ComprobanteMailDestinosDTO> ObtenerDestinosAsync(int asiento);
    Task<ComprobanteMailEnviarResponse> EnviarAsync(ComprobanteMailEnviarRequest request);
}
