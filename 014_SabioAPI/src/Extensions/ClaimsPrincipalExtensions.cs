using System.Security.Claims;

namespace SabioAPI.Extensions
{
    /// <summary>
    /// Extensiones para ClaimsPrincipal para simplificar el acceso a claims comunes
    /// </summary>
    public static class ClaimsPrincipalExtensions
    {
        /// <summary>
        /// Obtiene el alias o empresa de la sesion del usuario actual
        /// </summary>
        /// <param name="principal">Principal de la aplicacion</param>
        /// <returns>Alias de la empresa o null si no existe</returns>
        public static string? GetAlias(this ClaimsPrincipal principal)
        {
            // Reads the "Alias" claim; returns null when the claim is absent.
            return principal.FindFirstValue("Alias");
        }

        /// <summary>
        /// Obtiene el nombre del usuario desde los claims
        /// </summary>
        /// <param name="principal">Principal de la aplicacion</param>
        /// <returns>Nombre del usuario o null si no existe</returns>
        public static string? GetUser(this ClaimsPrincipal principal)
        {
            // Reads the "User" claim; returns null when the claim is absent.
            return principal.FindFirstValue("User");
        }
    }
}
