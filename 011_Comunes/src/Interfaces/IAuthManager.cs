using Comunes.MailUtils;

namespace Comunes.Interfaces
{
    /// <summary>
    /// Guarda y recupera el token de acceso de una cuenta de correo (1 Gmail, 2 Office) y la
    /// dirección con la que se inició sesión.
    /// </summary>
    public interface IAuthManager
    {
        TokenData ObtenerToken(int tipo);
        void GuardarToken(TokenData tokenData, int tipo);
        void GuardarDireccionCorreo(string email);
    }
}
