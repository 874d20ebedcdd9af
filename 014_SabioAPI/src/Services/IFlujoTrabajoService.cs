/*
 * Declares one asynchronous operation, taking no arguments, that yields a FlujoTrabajoResponseDTO.
 */
using Comunes.Models.Menu;
using QuataTia.DTOs.SistemaConfig;
using SabioDbContext;
using QuataTia;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="FlujoTrabajoService"/>.
/// </summary>
public interface IFlujoTrabajoService
{
    Task<QuataTia.DTOs.SistemaConfig.FlujoTrabajoResponseDTO> ObtenerFlujoAsync();
}
