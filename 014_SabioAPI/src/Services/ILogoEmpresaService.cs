/*
 * Declares reading and saving the company logo; saving takes a request DTO and returns the
 * resulting logo, and both calls are cancellable.
 */
using Comunes;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.SistemaConfig;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="LogoEmpresaService"/>.
/// </summary>
public interface ILogoEmpresaService
{
    Task<LogoEmpresaDTO> ObtenerAsync(CancellationToken ct = default);
    Task<LogoEmpresaDTO> GuardarAsync(LogoEmpresaGuardarDTO pedido, CancellationToken ct = default);
}
