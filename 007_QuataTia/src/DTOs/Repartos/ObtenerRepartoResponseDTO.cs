/*
 * Repeats the core CabeceraRepartoDTO header columns without most descriptive ones, plus the
 * remito rows. Success defaults to false.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ObtenerRepartoResponseDTO
{
    public bool Success { get; set; }
    public int Numero { get; set; }
    public DateTime Fecha { get; set; }
    public TimeSpan Hora { get; set; }
    public short Estado { get; set; }
    public string Nombre_Estado { get; set; }
    public int Transporte { get; set; }
    public short Vehiculo { get; set; }
    public short Chofer { get; set; }
    public short? Repartidor { get; set; }
    public string Observ { get; set; }
    /// <summary>
    /// Remitos starts as an empty list, so a reparto with no rows serializes as [] rather than
    /// null.
    /// </summary>
    public List<CabeceraRemitoPendienteDTO> Remitos { get; set; } = new();
    public ErrorModelDTO Error { get; set; }
}
