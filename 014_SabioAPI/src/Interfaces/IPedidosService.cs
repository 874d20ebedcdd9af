/*
 * Declares order picking operations keyed by an integer order id; checks and status changes answer
 * with a generic response model.
 */
using QuataTia.DTOs.Pedidos;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Interfaces;

public interface IPedidosService
{
    Task<ObtenerCabeceraPedidosResponseDTO> ObtenerCabeceraPedidosAsync();

    Task<ResponseModelDTO> CheckearPedidoAsync(int pedidoID);

    /// <summary>
    /// skipeado is zero when the caller omits it.
    /// </summary>
    Task<ResponseModelDTO> CambiarEstadoLinea(DetallePedidoDTO lineaPreparada, int skipeado = 0);

    Task<ObtenerDetallePedidoResponseDTO> ObtenerDetallePedidoAsync(int pedidoID);

    Task<ObtenerSerialesResponseDTO> ObtenerSeriales(int pedidoID);
    Task<ResponseModelDTO> CambioEstadoCabecera(int pedidoid);
    Task<ResponseModelDTO> CancelarLineasTomadas(List<DetallePedidoDTO> lineasCanceladas);
}
