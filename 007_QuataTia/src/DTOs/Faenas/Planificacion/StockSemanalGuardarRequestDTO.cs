/*
 * Bundles the edited stock rows with an integer week number.
 */
namespace QuataTia.DTOs.Faenas.Planificacion;

public class StockSemanalGuardarRequestDTO
{
    public List<StockSemanalFilaDTO> Filas { get; set; } = new();
    public int Semana { get; set; }
}
