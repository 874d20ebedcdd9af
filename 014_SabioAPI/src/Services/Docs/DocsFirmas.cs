using System.Security.Cryptography;
using System.Text;

namespace SabioAPI.Services.Docs;

/// <summary>
/// Las firmas de la documentación: las de los archivos, que vencen, y las de cada empresa, que no.
/// Se sellan con HMAC-SHA256 y una clave que se guarda junto a la documentación.
/// </summary>
public static class DocsFirmas
{
    /// <summary>Lo que vive una firma de archivo.</summary>
    public static readonly TimeSpan Vida = TimeSpan.FromHours(12);

    /// <summary>
    /// Read or created on first use and kept for the life of the process.
    /// </summary>
    private static readonly Lazy<byte[]> Clave = new(LeerOCrearClave);

    public static string DeArchivo(string nombre)
    {
        // Ties a file signature to that one name and a 12-hour expiry.
        return Firmar("archivo|" + nombre);
    }

    public static string DelEstudio()
    {
        // A signature that opens every file, with the same 12-hour expiry.
        return Firmar("estudio");
    }

    /// <summary>Que la firma es la de ese archivo, o la del estudio, que abre cualquiera.</summary>
    public static bool Abre(string nombre, string? firma)
    {
        return Valida("archivo|" + nombre, firma) || Valida("estudio", firma);
    }

    /// <summary>
    /// La firma de una empresa, para su documentación: 32 caracteres que no vencen.
    /// </summary>
    public static string DeEmpresa(string alias)
    {
        // The "empresa|" prefix and the absence of an expiry keep company keys apart from file
        // signatures made with the same key.
        byte[] sello = HMACSHA256.HashData(Clave.Value, Encoding.UTF8.GetBytes("empresa|" + alias));
        // Base64url without padding; 32 bytes give 43 characters, of which the first 32 are kept.
        return Convert.ToBase64String(sello).Replace('+', '-').Replace('/', '_').TrimEnd('=')[..32];
    }

    public static bool EsDeEmpresa(string alias, string? recibida)
    {
        // The length check comes first because FixedTimeEquals returns false on differing lengths;
        // it also avoids computing the key for junk.
        return recibida is not null && recibida.Length == 32
               && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(recibida), Encoding.UTF8.GetBytes(DeEmpresa(alias)));
    }

    private static string Firmar(string que)
    {
        // The expiry is part of the signed text, so changing the visible number makes the seal
        // fail.
        long vence = DateTimeOffset.UtcNow.Add(Vida).ToUnixTimeSeconds();
        return $"{vence}.{Sello(que, vence)}";
    }

    private static bool Valida(string que, string? firma)
    {
        if (string.IsNullOrEmpty(firma))
        {
            return false;
        }
        int c = firma.IndexOf('.');
        // A missing dot, a leading dot, a non-numeric time or a past time all reject before any
        // HMAC is computed.
        if (c <= 0 || !long.TryParse(firma[..c], out long vence) || vence < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(firma[(c + 1)..]), Encoding.UTF8.GetBytes(Sello(que, vence)));
    }

    private static string Sello(string que, long vence)
    {
        byte[] firma = HMACSHA256.HashData(Clave.Value, Encoding.UTF8.GetBytes($"{que}|{vence}"));
        // Half of the 64 hex characters: 128 bits, lowercase.
        return Convert.ToHexString(firma)[..32].ToLowerInvariant();
    }

    private static byte[] LeerOCrearClave()
    {
        string ruta = Path.Combine(DocsRutas.Raiz, "clave");
        // The 64-byte buffer only checks that the text decodes to 32-64 bytes; the key is then
        // decoded again in full.
        if (File.Exists(ruta) && Convert.TryFromBase64String(File.ReadAllText(ruta).Trim(), new byte[64], out int leidos) && leidos >= 32)
        {
            return Convert.FromBase64String(File.ReadAllText(ruta).Trim());
        }
        byte[] nueva = RandomNumberGenerator.GetBytes(32);
        // A missing or unreadable key is replaced, which invalidates every signature and company
        // key issued before.
        File.WriteAllText(ruta, Convert.ToBase64String(nueva));
        return nueva;
    }
}
