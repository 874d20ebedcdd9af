/*
 * Holds a week to save. DiasFaena is a nullable IEnumerable with no initializer, so unlike
 * MediasPorBoca it is null when omitted.
 */
namespace QuataTia.DTOs.Faenas.Pedidos;

public class FaenaSemanaGuardarRequestDTO
{
    public IEnumerable<short>? DiasFaena { get; set; }
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
    public List<FaenaSemanaBocaMediasDTO> MediasPorBoca { get; set; } = new();
    public int Numero { get; set; }
}
