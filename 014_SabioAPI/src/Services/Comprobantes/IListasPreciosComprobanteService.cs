/*
 * Price lists for a voucher code and account, with esContable passed through as a flag.
 */
using QuataTia.DTOs.Comprobantes;

namespace SabioAPI.Services.Comprobantes;

public interface IListasPreciosComprobanteService
{
    Task<ListasPreciosComprobanteDTO> ObtenerAsync(string codigoComprobante, int cuenta, bool esContable);
}
