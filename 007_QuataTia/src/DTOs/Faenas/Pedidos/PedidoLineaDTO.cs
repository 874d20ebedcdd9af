/*
 * Holds one order cell: an integer Cantidad for a Calidad, a Forma and a DiaSemana.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoLineaDTO
{
    public int Calidad { get; set; }
    public int Cantidad { get; set; }
    public short DiaSemana { get; set; }
    public int Forma { get; set; }
}
