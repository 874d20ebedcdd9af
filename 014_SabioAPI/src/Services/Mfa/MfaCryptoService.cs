/*
 * Encrypts and decrypts the MFA secret with AES-GCM, reading and checking the key from
 * configuration again on every call. MfaKekValidator returns an error text instead of throwing, so
 * the same check can also report a configuration problem without failing. Encrypt and Decrypt
 * share one byte layout, so a payload opens only through Decrypt with the same key.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Mfa;

// Cifra el secreto MFA con AES-256-GCM usando la KEK del servidor (Settings:Mfa:Kek, 32 bytes en base64).
// Formato: base64(nonce[12] || ciphertext || tag[16]).
public sealed class MfaCryptoService : IMfaCryptoService
{
  private const int NonceSize = 12;
  private const int TagSize   = 16;

  private readonly IConfiguration _configuration;

  public MfaCryptoService(IConfiguration configuration)
  {
    _configuration = configuration;
  }

  /// <summary>
  /// GCM keeps the ciphertext the same length as the input, so a 20-byte secret becomes 12 + 20 +
  /// 16 = 48 bytes before base64.
  /// </summary>
  public string Encrypt(ReadOnlySpan<byte> plainBytes)
  {
    byte[] kek = GetKekBytes();

    byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
    byte[] cipher = new byte[plainBytes.Length];
    byte[] tag = new byte[TagSize];

    using (AesGcm aes = new(kek, TagSize))
    {
      aes.Encrypt(nonce, plainBytes, cipher, tag);
    }

    byte[] combined = new byte[nonce.Length + cipher.Length + tag.Length];

    nonce.CopyTo(combined, 0);
    cipher.CopyTo(combined.AsSpan(NonceSize));
    tag.CopyTo(combined.AsSpan(NonceSize + cipher.Length));

    return Convert.ToBase64String(combined);
  }

  public byte[] Decrypt(string cipherBase64)
  {
    byte[] kek = GetKekBytes();

    byte[] combined = Convert.FromBase64String(cipherBase64);

    // Anything under 28 bytes cannot hold both nonce and tag; exactly 28 bytes decodes to an empty
    // secret.
    if (combined.Length < NonceSize + TagSize)
    {
      throw new CryptographicException("Payload MFA inválido.");
    }

    byte[] nonce  = combined.AsSpan(0, NonceSize).ToArray();
    byte[] tag    = combined.AsSpan(combined.Length - TagSize).ToArray();
    int cipherLen = combined.Length - NonceSize - TagSize;

    byte[] cipher = combined.AsSpan(NonceSize, cipherLen).ToArray();
    byte[] plain  = new byte[cipherLen];

    using (AesGcm aes = new(kek, TagSize))
    {
      // Throws a CryptographicException when the key, nonce, ciphertext or tag differ from what
      // Encrypt produced.
      aes.Decrypt(nonce, cipher, tag, plain);
    }

    return plain;
  }

  /// <summary>
  /// Turns the validator's message into an exception, so a missing or malformed key stops the call
  /// before any cipher work.
  /// </summary>
  private byte[] GetKekBytes()
  {
    string? problem = MfaKekValidator.TryGetValidatedKek(_configuration, out byte[]? kek);

    if (problem is not null)
    {
      throw new InvalidOperationException(problem);
    }

    return kek!;
  }
}

public static class MfaKekValidator
{
  public static string? TryGetValidatedKek(IConfiguration configuration, out byte[]? keyBytes)
  {
    keyBytes = null;

    // A missing key and a blank one both end in the same "not configured" message.
    string? kekB64 = configuration["Settings:Mfa:Kek"] ?? "";

    if (string.IsNullOrWhiteSpace(kekB64))
    {
      return "Settings:Mfa:Kek no está configurada.";
    }

    byte[] kek;

    try
    {
      kek = Convert.FromBase64String(kekB64.Trim());
    }
    catch (FormatException)
    {
      return "Settings:Mfa:Kek debe ser base64 válido (32 bytes al decodificar).";
    }

    if (kek.Length != 32)
    {
      return "Settings:Mfa:Kek debe decodificar a exactamente 32 bytes (AES-256).";
    }

    keyBytes = kek;
    return null;
  }

  // Texto del problema o null si la KEK está lista.
  public static string? GetConfigurationProblemMessage(IConfiguration configuration) =>
    TryGetValidatedKek(configuration, out _);
}
