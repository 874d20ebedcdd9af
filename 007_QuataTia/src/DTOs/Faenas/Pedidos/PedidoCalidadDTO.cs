/*
 * Pairs an integer Id with a Nombre for one quality option.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoCalidadDTO
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
