/*
 * Celdas starts empty. FormasObligatorias also starts empty but is nullable, so a caller can set
 * it to null.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocaGuardarRequestDTO
{
    public int Calidad { get; set; }
    public List<PedidoDisponibleDTO> Celdas { get; set; } = new();
    public int Cuenta { get; set; }
    public List<int>? FormasObligatorias { get; set; } = new();
}
