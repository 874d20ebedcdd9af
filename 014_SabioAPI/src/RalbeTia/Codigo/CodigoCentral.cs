using System.Security.Cryptography;
using System.Text;

namespace SabioAPI.RalbeTia.Codigo;

/// <summary>
/// Las rutas, el encabezado y la clave compartida de los pedidos sobre código, y las
/// comprobaciones de quién llama.
/// </summary>
public static class CodigoCentral
{
    /// <summary>La ruta que recibe los pedidos.</summary>
    public const string Ruta = "/codigo/investigar";

    /// <summary>
    /// La ruta de los avisos de GitHub.
    /// </summary>
    public const string RutaWebhook = "/codigo/webhook";

    /// <summary>El encabezado que lleva la clave.</summary>
    public const string Encabezado = "X-Sabio-Codigo";

    /// <summary>La clave compartida.</summary>
    public const string Clave = "YOUR_SHARED_KEY_HERE";

    /// <summary>
    /// Que el aviso viene de GitHub: la firma HMAC-SHA256 del cuerpo con el secreto.
    /// </summary>
    /// <remarks>
    /// La comparación es de tiempo fijo.
    /// </remarks>
    /// <param name="cuerpo">Lo que vino, tal como vino: un bit cambiado ya es otra firma.</param>
    public static bool FirmaDeGitHubValida(string? firma, byte[] cuerpo, string secreto)
    {
        if (string.IsNullOrEmpty(firma)
            || !firma.StartsWith("sha256=", StringComparison.Ordinal)
            || secreto.Length == 0)
        {
            return false;
        }

        // GitHub sends the digest as lowercase hex, so it is lowercased here. A header with
        // uppercase hex does not match.
        string esperada =
            "sha256="
            + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secreto), cuerpo))
                .ToLowerInvariant();

        // FixedTimeEquals returns false for inputs of different lengths, so a truncated signature
        // fails.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(firma),
            Encoding.ASCII.GetBytes(esperada));
    }

    /// <summary>
    /// Que la clave recibida es la compartida, comparada en tiempo fijo.
    /// </summary>
    public static bool ClaveValida(string? recibida) =>
        recibida is not null
        && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(recibida),
            Encoding.UTF8.GetBytes(Clave));
}
