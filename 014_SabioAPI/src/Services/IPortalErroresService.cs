using Comunes;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="PortalErroresService"/>.
/// </summary>
public interface IPortalErroresService
{
    void Registrar(PortalErrorClienteDTO error);
}
