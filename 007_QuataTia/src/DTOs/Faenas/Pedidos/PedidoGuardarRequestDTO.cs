/*
 * Holds order lines plus origin cells built from PedidoDisponibleDTO. Semana here is a DateTime,
 * whereas FaenaOrigenesGuardarRequestDTO uses an int.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoGuardarRequestDTO
{
    public int Calidad { get; set; }
    public int Cuenta { get; set; }
    public List<PedidoLineaDTO> Lineas { get; set; } = new();
    public int MediasPedidas { get; set; }
    public List<PedidoDisponibleDTO> Origenes { get; set; } = new();
    public DateTime Semana { get; set; }
}
