namespace SabioAPI.Services
{
    /// <summary>
    /// Enumerados de la sesión que usa la configuración del sistema (árbol de menús y permisos).
    /// </summary>
    public static class Enumerados
    {
        /// <summary>
        /// Tipo de usuario del claim "TipoUsuario", con los valores de <see cref="TipoUsuario"/>: el externo es
        /// el cliente del portal B2B.
        /// </summary>
        public enum TipoUsuarioEnum
        {
            interno = (int)TipoUsuario.Interno,
            externo = (int)TipoUsuario.Cliente,
            vendedor = (int)TipoUsuario.Vendedor,
            proveedor = (int)TipoUsuario.Proveedor
        }
    }
}
