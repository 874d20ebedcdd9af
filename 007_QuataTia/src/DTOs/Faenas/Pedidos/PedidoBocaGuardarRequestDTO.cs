/*
 * Bloqueos reuses PedidoDisponibleDTO, so each entry names a DiaSemana, a Forma and an optional
 * DiaFaena. UsuEncargado is a short.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoBocaGuardarRequestDTO
{
    public List<PedidoDisponibleDTO> Bloqueos { get; set; } = new();
    public List<int> Calidades { get; set; } = new();
    public int Cuenta { get; set; }
    public short DiaInicial { get; set; }
    public List<short> Dias { get; set; } = new();
    public List<int> Formas { get; set; } = new();
    public short UsuEncargado { get; set; }
}
