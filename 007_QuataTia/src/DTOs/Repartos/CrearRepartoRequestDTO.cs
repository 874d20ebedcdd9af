/*
 * Fields match ActualizarRepartoRequestDTO. IdRemitos starts as an empty list and Repartidor is
 * optional.
 */
namespace QuataTia.DTOs.Repartos;

public class CrearRepartoRequestDTO
{
    public List<int> IdRemitos { get; set; } = new();
    public int Transporte { get; set; }
    public short Vehiculo { get; set; }
    public short Chofer { get; set; }
    public short? Repartidor { get; set; }
    public string Observ { get; set; }
}
