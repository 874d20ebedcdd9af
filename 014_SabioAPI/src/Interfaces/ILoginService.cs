using QuataTia.DTOs.Login;

namespace SabioAPI.Interfaces;

/// <summary>
/// Login del portal y armado de las sesiones JWT.
/// </summary>
public interface ILoginService
{
    /// <summary>
    /// Full login from LoginDTO credentials, unlike the post-MFA builder below, which skips the
    /// password.
    /// </summary>
    Task<AuthenticationResponseDTO> LoginModerno(LoginDTO dto);

    /// <summary>
    /// Post-MFA de usuarios internos: arma el JWT de sesión de un usuario ya verificado,
    /// sin revalidar password.
    /// </summary>
    Task<AuthenticationResponseDTO> BuildInternoJwtAfterMfaAsync(string alias, int userNumero);

    /// <summary>
    /// Sesión de un cliente de portal.
    /// </summary>
    AuthenticationResponseDTO SesionDeVitrinaCliente(string alias, string rubro, string sesion, int cuenta, string? mail,
        string? nombre, short deposito, string? empresa, int? numeroDeCuenta, int minutos);

    /// <summary>
    /// Sesión de vendedor de vitrina.
    /// </summary>
    AuthenticationResponseDTO SesionDeVitrina(string alias, string rubro, string sesion, short usuario, string login, string? nombre, short deposito, string? empresa, int minutos);
}
