/*
 * Holds a client entry. Numero is nullable, while Cuenta is a plain int.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoClienteDTO
{
    public int Cuenta { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public int? Numero { get; set; }
}
