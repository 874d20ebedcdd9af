/*
 * Declares portal preferences: reading them, and saving pinned items, the views for one named
 * screen, or the menu; every save returns the whole preferences DTO.
 */
using Comunes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="PortalPreferenciasService"/>.
/// </summary>
public interface IPortalPreferenciasService
{
    Task<PortalPreferenciasDTO> ObtenerAsync(CancellationToken ct);
    Task<PortalPreferenciasDTO> GuardarFijadosAsync(List<PortalFijadoDTO> fijados, CancellationToken ct);
    Task<PortalPreferenciasDTO> GuardarVistasAsync(string pantalla, List<PortalVistaDTO> vistas, CancellationToken ct);
    Task<PortalPreferenciasDTO> GuardarMenuAsync(PortalMenuDTO menu, CancellationToken ct);
}
