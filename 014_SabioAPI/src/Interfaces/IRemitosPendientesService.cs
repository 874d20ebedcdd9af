using QuataTia.DTOs.Repartos;

namespace SabioAPI.Interfaces;

/// <summary>
/// Read-only query of delivery notes still waiting for delivery.
/// </summary>
public interface IRemitosPendientesService
{
    /// <summary>
    /// Obtiene los remitos pendientes de entrega con filtros avanzados y resúmenes
    /// </summary>
    Task<ObtenerRemitosPendientesResponseDTO> ObtenerRemitosPendientesAsync(FiltrosRemitosPendientesDTO filtros);
}
