/*
 * Three subscription checks, by submitted data, current session or CUIT, share one validation
 * response type.
 */
using QuataTia.DTOs.Suscripcion;

namespace SabioAPI.Interfaces;

public interface ISuscripcionService
{
    Task<ValidarSuscripcionResponseDto> ValidarSuscripcionAsync(SuscripcionDto datos);
    Task<ValidarSuscripcionResponseDto> ObtenerEstadoSesionAsync();
    Task<ValidarSuscripcionResponseDto> ObtenerEstadoComercialPorCuitAsync(string cuit);
}
