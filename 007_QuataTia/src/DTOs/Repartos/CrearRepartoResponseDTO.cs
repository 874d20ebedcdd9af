/*
 * Success defaults to false. NumeroReparto stays null when no reparto number is assigned.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class CrearRepartoResponseDTO
{
    public bool Success { get; set; }
    public int? NumeroReparto { get; set; }
    public int PedidosActualizados { get; set; }
    public ErrorModelDTO Error { get; set; }
}
