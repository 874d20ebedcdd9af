using Comunes;
using QuataTia.DTOs.Impresion;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="ImpresionSesionService"/>.
/// </summary>
public interface IImpresionSesionService
{
    Task<TablerosSesionResponseDTO> ListarTablerosAsync();
}
