namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoDisponibleDTO
{
    public short? DiaFaena { get; set; }
    public int DiaSemana { get; set; }
    public string Forma { get; set; } = string.Empty;
}
