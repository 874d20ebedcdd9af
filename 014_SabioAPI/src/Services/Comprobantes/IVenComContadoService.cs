/*
 * Returns the VenComMediosContadoDTO for one voucher code, with no alias or token.
 */
using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Services.Comprobantes;

public interface IVenComContadoService
{
    Task<VenComMediosContadoDTO> ObtenerMediosContadoAsync(string codigoComprobante);
}
