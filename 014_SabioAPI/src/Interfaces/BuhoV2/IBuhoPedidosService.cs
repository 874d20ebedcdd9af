using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// La cola de despacho y las operaciones sobre un pedido.
/// </summary>
public interface IBuhoPedidosService
{
    /// <summary>
    /// Leaving buscar null lists the queue with no text filter.
    /// </summary>
    Task<PedidosBuhoDTO> ListarAsync(string? buscar = null);
    /// <summary>
    /// A null result means there is no detail to hand to the device.
    /// </summary>
    Task<PedidoDetalleBuhoDTO?> TomarAsync(int pedido);
    Task<PedidoDetalleBuhoDTO?> DetalleAsync(int pedido);
    /// <summary>
    /// Changes a single line of the order and reports the outcome in ResponseModelDTO.
    /// </summary>
    Task<ResponseModelDTO> CambiarLineaAsync(int pedido, int linea, LineaCambioBuhoRequest cambio);

    /// <summary>
    /// Cierra el pedido y devuelve el resultado.
    /// </summary>
    Task<FinalizarPedidoBuhoDTO> FinalizarAsync(int pedido);
    /// <summary>
    /// Returns the order to the queue, the opposite of TomarAsync.
    /// </summary>
    Task<ResponseModelDTO> DevolverAsync(int pedido);
}
