/*
 * Reports the state change result. Success starts true, unlike the other reparto responses, so
 * failure paths must set it false alongside Error.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Repartos;

public class ActualizarEstadoRepartoResponseDTO
{
    public bool Success { get; set; } = true;
    public int NumeroReparto { get; set; }
    public string NombreEstado { get; set; }
    public int PedidosActualizados { get; set; }
    public ErrorModelDTO Error { get; set; }
}
