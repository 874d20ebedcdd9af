/*
 * Identifies a cell by DiaSemana and Forma. DiaFaena is nullable, so a cell can lack one.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoDisponibleDTO
{
    public short? DiaFaena { get; set; }
    public short DiaSemana { get; set; }
    public int Forma { get; set; }
}
