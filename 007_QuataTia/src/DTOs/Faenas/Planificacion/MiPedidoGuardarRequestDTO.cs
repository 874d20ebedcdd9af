/*
 * Holds one Deposito and week, combining faena quantity rows with stock rows. Both lists start
 * empty.
 */
namespace QuataTia.DTOs.Faenas.Planificacion;

public class MiPedidoGuardarRequestDTO
{
    public short Deposito { get; set; }
    public List<MiPedidoFaenaGuardarDTO> Faenas { get; set; } = new();
    public int Semana { get; set; }
    public List<MiPedidoStockGuardarDTO> Stock { get; set; } = new();
}
