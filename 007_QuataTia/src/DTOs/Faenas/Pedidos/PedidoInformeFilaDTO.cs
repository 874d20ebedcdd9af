/*
 * Holds one report row. Cantidades maps string keys to decimals and Total is a separate decimal;
 * nothing in this type keeps Total equal to their sum.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoInformeFilaDTO
{
    public Dictionary<string, decimal> Cantidades { get; set; } = new();
    public int Cuenta { get; set; }
    public int Cupo { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public short DiaSemana { get; set; }
    public string Sigla { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public decimal Total { get; set; }
}
