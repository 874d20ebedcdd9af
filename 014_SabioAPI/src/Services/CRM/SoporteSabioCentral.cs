using System.Security.Cryptography;
using System.Text;

namespace SabioAPI.Services.CRM;

/// <summary>
/// La ruta, el encabezado y la clave del pedido de ayuda viven acá para que el
/// cliente los importe y no los escriba a mano.
/// </summary>
public static class SoporteSabioCentral
{
    /// <summary>
    /// Relative to the central's base URL; the client appends it directly to CentralBaseUrl, so
    /// that URL must not end with a slash.
    /// </summary>
    public const string Ruta = "/soporte/tickets";

    public const string Encabezado = "X-Sabio-Soporte";

    public const string Clave = "<SOPORTE_CLAVE_COMPARTIDA>";

    public const string Cliente = "SabioSoporteCentral";

    /// <summary>
    /// Null is rejected before comparing; FixedTimeEquals takes time independent of where the bytes
    /// differ, and byte arrays of different lengths never match.
    /// </summary>
    public static bool ClaveValida(string recibida)
        => recibida != null
            && CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(recibida),
                Encoding.UTF8.GetBytes(Clave));
}
