/*
 * Success defaults to false and NumeroReparto is nullable, so a failed update can leave both unset
 * with Error filled.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ActualizarRepartoResponseDTO
{
    public bool Success { get; set; }
    public int? NumeroReparto { get; set; }
    public int PedidosActualizados { get; set; }
    public ErrorModelDTO Error { get; set; }
}
