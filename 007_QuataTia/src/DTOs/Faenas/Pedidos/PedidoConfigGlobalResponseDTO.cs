using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoConfigGlobalResponseDTO : ResponseModelDTO
{
    public bool Clientes { get; set; }
    public string Config { get; set; } = string.Empty;
}
