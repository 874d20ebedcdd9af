namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoAccionResponseDTO
{
    public string Error { get; set; } = string.Empty;
    public int Id { get; set; }
    public bool Success { get; set; }
}
