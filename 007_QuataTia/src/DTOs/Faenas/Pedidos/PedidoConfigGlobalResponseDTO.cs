/*
 * Pairs a client list with a PedidoConfigGlobalDTO. Config is created up front, so it starts
 * non-null.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoConfigGlobalResponseDTO : ResponseModelDTO
{
    public List<PedidoClienteDTO> Clientes { get; set; } = new();
    public PedidoConfigGlobalDTO Config { get; set; } = new();
}
