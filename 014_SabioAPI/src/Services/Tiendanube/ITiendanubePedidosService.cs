/*
 * Tiendanube order operations keyed by a long order id: list with a filter, read one order, then
 * pass it to the ERP, invoice it, issue a credit note or ship it. Single-order actions hand back a
 * TiendanubePedidoFichaDTO; the batch actions hand back a TiendanubeResultadoDTO.
 */
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    public interface ITiendanubePedidosService
    {
        Task<TiendanubePedidosDTO> ListarAsync(TiendanubePedidosFiltroDTO filtro, CancellationToken ct = default);

        Task<TiendanubePedidoFichaDTO> FichaAsync(long id, CancellationToken ct = default);

        Task<TiendanubePedidoFichaDTO> PasarAlErpAsync(long id, CancellationToken ct = default);

        Task<TiendanubePedidoFichaDTO> FacturarAsync(long id, CancellationToken ct = default);

        /// <summary>
        /// Batch form of FacturarAsync: every order travels in one request DTO and the answer is a
        /// general result, not one ficha per order.
        /// </summary>
        Task<TiendanubeResultadoDTO> FacturarVariosAsync(TiendanubeFacturarRequestDTO pedido,
            CancellationToken ct = default);

        Task<TiendanubePedidoFichaDTO> NotaCreditoAsync(long id, CancellationToken ct = default);

        Task<TiendanubePedidoFichaDTO> EnvioAsync(long id, TiendanubeEnvioRequestDTO pedido,
            CancellationToken ct = default);

        /// <summary>
        /// Batch form of EnvioAsync, with the same switch from ficha to general result.
        /// </summary>
        Task<TiendanubeResultadoDTO> EnvioVariosAsync(TiendanubeEnvioVariosRequestDTO pedido,
            CancellationToken ct = default);

        /// <summary>
        /// Paquetes comunes, agencias, transportistas y la cola de envios. Carga todo de golpe
        /// que es lo que necesita la pantalla de envios.
        /// </summary>
        Task<TiendanubeResumenDTO> ResumenAsync(CancellationToken ct = default);
    }
}
