/*
 * Adds an Id integer to ResponseModelDTO. Id is 0 when not set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoAccionResponseDTO : ResponseModelDTO
{
    public int Id { get; set; }
}
