using QuataTia.DTOs.Pedidos;
using SabioDbContext;

namespace SabioAPI.Interfaces;

/// <summary>Entregas de pedidos. Solo lectura.</summary>
public interface IPedidosEntregasService
{
    /// <summary>Resumen de los pedidos.</summary>
    Task<PedidosEntregasResponseDTO> ResumenAsync(IReadOnlyCollection<int> numints);

    /// <summary>Detalle de un pedido: cabecera y líneas; con <paramref name="conStock"/>,
    /// también el stock de cada línea.</summary>
    Task<PedidoEntregasResponseDTO> DetalleAsync(int numint, bool conStock = false);
}
