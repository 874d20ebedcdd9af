namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoComplementoDTO
{
    public string FormaAlternativa { get; set; } = string.Empty;
    public string FormaOrigen { get; set; } = string.Empty;
    public string Grupo { get; set; } = string.Empty;
}
