/*
 * Holds an account's order lines for one week, with Semana as a DateTime.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoSemanaDTO
{
    public int Cuenta { get; set; }
    public List<PedidoLineaDTO> Lineas { get; set; } = new();
    public DateTime Semana { get; set; }
}
