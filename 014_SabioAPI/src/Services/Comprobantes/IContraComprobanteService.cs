/*
 * Two entry points that return the same result DTO: one takes an origin code and a numint, the
 * other an origin code and an asient.
 */
using QuataTia.DTOs.Comprobantes;

namespace SabioAPI.Services.Comprobantes;

public interface IContraComprobanteService
{
    Task<ContraComprobanteResultadoDTO> ProcesarTrasNoConAsync(string comproOrigen, int numint);

    Task<ContraComprobanteResultadoDTO> ProcesarTrasVenComAsync(string comproOrigen, int asient);
}
