namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoConfigGlobalResponseDTO
{
    public bool Clientes { get; set; }
    public string Config { get; set; } = string.Empty;
    public bool Success { get; set; }
}
