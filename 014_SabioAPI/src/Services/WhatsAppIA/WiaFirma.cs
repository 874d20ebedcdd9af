using System.Security.Cryptography;
using System.Text;

namespace SabioAPI.Services.WhatsAppIA;

/// <summary>
/// Verificación de los eventos de Zernio por firma. Separado del endpoint para
/// poder llamarlo sin levantar HTTP.
/// </summary>
public static class WiaFirma
{
    /// <summary>Zernio firma el <b>cuerpo crudo</b> con el <c>whsec_</c> compartido:
    ///   <c>sha256=</c> más el HMAC en hex. Re-serializar el JSON ya parseado
    ///   cambiaría espacios, escapes y el orden de las propiedades y la firma no
    ///   calzaría. Al webhook se entra sin JWT: este secreto es lo único que
    ///   protege el buzón.</summary>
    public static bool Valida(byte[] cuerpo, string firma, string secreto)
    {
        // An empty secret never validates, so an unconfigured alias rejects every event.
        if (string.IsNullOrWhiteSpace(firma) || string.IsNullOrWhiteSpace(secreto))
        {
            return false;
        }

        // Hashes the raw bytes as received; the secret text, prefix included, is the key.
        var esperada = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secreto), cuerpo);

        var recibida = firma.Trim();
        if (recibida.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is optional, so a bare hex digest is accepted too.
            recibida = recibida["sha256=".Length..];
        }

        byte[] hex;
        try
        {
            // Hex decoding is case-insensitive; an odd length or non-hex characters mean
            // rejection.
            hex = Convert.FromHexString(recibida);
        }
        catch (FormatException)
        {
            return false;
        }

        // Constant time against timing guesses; a digest of the wrong length simply returns false.
        return CryptographicOperations.FixedTimeEquals(esperada, hex);
    }
}
