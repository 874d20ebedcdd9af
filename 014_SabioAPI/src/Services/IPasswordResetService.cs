/*
 * Declares the password-recovery operations of sending a code, validating it and changing the
 * password; each takes its own DTO and returns the same response type.
 */
using Comunes;
using QuataTia.DTOs.Login;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="PasswordResetService"/>.
/// </summary>
public interface IPasswordResetService
{
    Task<RecuperarClaveResponseDTO> EnviarCodigoAsync(RecuperarClaveEnviarCodigoDTO dto);
    Task<RecuperarClaveResponseDTO> ValidarCodigoAsync(RecuperarClaveValidarCodigoDTO dto);
    Task<RecuperarClaveResponseDTO> CambiarClaveAsync(RecuperarClaveCambiarDTO dto);
}
