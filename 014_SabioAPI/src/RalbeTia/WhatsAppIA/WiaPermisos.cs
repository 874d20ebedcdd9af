using SabioAPI.Services;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>
/// El tipo de usuario con que corre el turno de una línea de WhatsApp, en el mismo valor numérico
/// que el claim "TipoUsuario" de una sesión: el remitente reconocido por su teléfono entra como
/// cliente; el desconocido, con un tipo que no es de nadie, nunca como interno (0).
/// </summary>
public static class WiaPermisos
{
    /// <summary>Remitente cuyo teléfono está en una cuenta.</summary>
    public const int EsCliente = (int)TipoUsuario.Cliente;

    /// <summary>Remitente que no se reconoce como cliente.</summary>
    public const int EsDesconocido = -1;
}
