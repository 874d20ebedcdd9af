/*
 * Same shape as CrearRepartoRequestDTO. IdRemitos starts empty, so an omitted key yields no ids
 * instead of null.
 */
namespace QuataTia.DTOs.Repartos;

public class ActualizarRepartoRequestDTO
{
    public List<int> IdRemitos { get; set; } = new();
    public int Transporte { get; set; }
    public short Vehiculo { get; set; }
    public short Chofer { get; set; }
    public short? Repartidor { get; set; }
    public string Observ { get; set; }
}
