/*
 * Holds the schedule screen's lookup lists of bocas, qualities and forms. All three start empty,
 * and the PuedeGrabar flag defaults to false.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class CronogramaBocasPantallaResponseDTO : ResponseModelDTO
{
    public List<PedidoBocaDTO> Bocas { get; set; } = new();
    public List<PedidoCalidadDTO> Calidades { get; set; } = new();
    public List<PedidoFormaDTO> Formas { get; set; } = new();
    public bool PuedeGrabar { get; set; }
}
