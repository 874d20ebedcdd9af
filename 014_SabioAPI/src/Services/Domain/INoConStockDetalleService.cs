/*
 * Declares one async query keyed by codart; its other three arguments all have defaults.
 */
using QuataTia.DTOs.ComprobantesNoCon;

namespace SabioAPI.Services.Domain
{
    public interface INoConStockDetalleService
    {
        Task<NoConStockDetalleDTO> ConsultarAsync(string codart, short deposito = 0, int cuenta = 0, short tipoComprobante = 1);
    }
}
