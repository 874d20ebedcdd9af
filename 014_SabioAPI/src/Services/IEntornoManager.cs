namespace SabioAPI.Services;

/// <summary>
/// Disposable, so whoever creates the manager must dispose it.
/// </summary>
public interface IEntornoManager : IDisposable
{
    /// <summary>
    /// Obtiene el entorno desde un HttpContext con la nueva autenticación basada en tokens
    /// </summary>
    Task<SylaVel.Entorno> ObtenerEntornoAsync(Microsoft.AspNetCore.Http.HttpContext httpContext);

    /// <summary>
    /// Obtiene el entorno desde credenciales directas (sin HttpContext)
    /// Método sin estado para usar en el nuevo flujo de autenticación
    /// </summary>
    /// <param name="alias">Alias de la empresa</param>
    /// <param name="usuario">Nombre de usuario</param>
    /// <param name="tipoUsuario">Tipo de usuario</param>
    /// <returns>Entorno configurado</returns>
    Task<SylaVel.Entorno> ObtenerEntornoDesdeCredencialesAsync(string alias, string usuario, string tipoUsuario);
}
