/*
 * Links two form ids, FormaOrigen and FormaAlternativa, under a Grupo string.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoComplementoDTO
{
    public int FormaAlternativa { get; set; }
    public int FormaOrigen { get; set; }
    public string Grupo { get; set; } = string.Empty;
}
