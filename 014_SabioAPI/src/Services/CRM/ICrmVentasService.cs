/*
 * Per-alias sales operations. Price lookup and article search answer request DTOs, while
 * PresupuestarAsync, AvanzarAsync and AnotarAsync act on a ticket number. Only AnotarAsync takes
 * no cancellation token.
 */
using QuataTia.DTOs.Comprobantes.Buscador;
using QuataTia.DTOs.CRM;
using static QuataTia.DTOs.CRM.CrmVenta;

namespace SabioAPI.Services.CRM;

public interface ICrmVentasService
{
    Task<List<CrmCotizarPrecioDTO>> PreciosAsync(string alias, CrmCotizarPreciosPedidoDTO pedido, CancellationToken ct = default);
    Task<BuscadorArticulosComprobanteResponseDTO> ArticulosAsync(string alias, BuscadorArticulosComprobanteRequestDTO pedido, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle null.
    /// </summary>
    Task<CrmPresupuestoResultadoDTO?> PresupuestarAsync(string alias, int ticket, CrmPresupuestoPedidoDTO pedido, CancellationToken ct = default);
    Task AvanzarAsync(string alias, int ticket, decimal? importe, Paso paso, CancellationToken ct = default);
    Task AnotarAsync(string alias, int ticket, string texto);
}
