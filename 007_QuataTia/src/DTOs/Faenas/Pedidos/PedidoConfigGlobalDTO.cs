namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoConfigGlobalDTO
{
    public List<PedidoDisponibleDTO> Disponibles { get; set; } = new();
    public byte Minimo { get; set; }
    public byte Multiplo { get; set; }
}
