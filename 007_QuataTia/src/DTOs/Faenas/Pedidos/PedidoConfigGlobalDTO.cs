/*
 * Holds global Minimo and Multiplo integers plus a Disponibles list that starts empty.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoConfigGlobalDTO
{
    public List<PedidoDisponibleDTO> Disponibles { get; set; } = new();
    public int Minimo { get; set; }
    public int Multiplo { get; set; }
}
