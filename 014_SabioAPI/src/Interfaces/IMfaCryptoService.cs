namespace SabioAPI.Interfaces;

/// <summary>
/// Cifrado del secreto TOTP de MFA.
/// </summary>
public interface IMfaCryptoService
{
    /// <summary>Devuelve el texto cifrado en Base64.</summary>
    string Encrypt(ReadOnlySpan<byte> plainBytes);

    /// <summary>
    /// Inverse of Encrypt: takes the Base64 text and returns the plain bytes.
    /// </summary>
    byte[] Decrypt(string cipherBase64);
}
