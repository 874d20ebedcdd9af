using OtpNet;
using QRCoder;
using Base32Encoding = OtpNet.Base32Encoding;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Mfa;

/// <summary>
/// Codes are SHA1, 6 digits and a 30-second period; the otpauth URI and Verificar must keep these
/// same values or enrolled apps stop matching.
/// </summary>
public sealed class MfaTotpService : IMfaTotpService
{
    public const string Emisor = "MelvaZaWeb";

    /// <summary>Etiqueta de la cuenta en la app: <c>login@alias</c> (alias en minúsculas).</summary>
    public static string Cuenta(string? login, string? alias)
    {
        // A colon separates issuer and account in the otpauth label, so it is replaced in the
        // login. Example: "ana:x" with "Tienda" gives "ana x@tienda".
        string limpio = (login ?? string.Empty).Trim().Replace(":", " ");
        string tienda = (alias ?? string.Empty).Trim().ToLowerInvariant();
        return tienda.Length == 0 ? limpio : $"{limpio}@{tienda}";
    }

    /// <returns>
    /// Secreto en bytes (20 = 160 bits, recomendado aquí para TOTP),
    /// la URI <c>otpauth</c> con el secreto en Base32,
    /// y <c>PngQR</c> = imagen PNG de la URI <c>otpauth</c> (misma cadena que lees al escanear).
    /// </returns>
    public (byte[] Secreto, string Uri, byte[] PngQR) GenerarSecretoYUri(string accountName, string issuer)
    {
        // 20 random bytes make 32 Base32 characters with no padding.
        byte[] secreto = KeyGeneration.GenerateRandomKey(20);
        string secretoBase32 = Base32Encoding.ToString(secreto);
        // A null account falls back to "user", and a blank issuer falls back to Emisor; both are
        // URI-escaped for the path and query.
        string accountSeguro = Uri.EscapeDataString(accountName ?? "user");
        string issuerSeguro = Uri.EscapeDataString(string.IsNullOrWhiteSpace(issuer) ? Emisor : issuer);
        string otpAuthUri = $"otpauth://totp/{issuerSeguro}:{accountSeguro}?secret={secretoBase32}&issuer={issuerSeguro}&algorithm=SHA1&digits=6&period=30";
        using QRCodeGenerator generador = new();
        using QRCodeData qrData = generador.CreateQrCode(otpAuthUri, QRCodeGenerator.ECCLevel.Q);
        using PngByteQRCode pngQr = new(qrData);
        // This draws 4 pixels per QR module; ECC level Q tolerates some damage to the printed or
        // displayed code.
        byte[] pngBytes = pngQr.GetGraphic(4);
        return (secreto, otpAuthUri, pngBytes);
    }

    /// <summary>
    /// Verifica el código de 6 dígitos contra el secreto.
    /// Tolera ±1 intervalo de 30 s (drift de reloj).
    /// <paramref name="ultimoContadorAceptado"/>: no se acepta un contador TOTP igual o anterior al ya usado (anti-replay).
    /// <paramref name="contadorAceptado"/>: contador TOTP del código validado (guardar para el siguiente login).
    /// </summary>
    public bool Verificar(ReadOnlySpan<byte> secretBytes, string? codigo, long ultimoContadorAceptado, out long contadorAceptado)
    {
        contadorAceptado = 0;
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return false;
        }

        // Only surrounding spaces are removed; inner spaces such as "123 456" fail the length
        // check.
        string limpio = codigo.Trim();
        if (limpio.Length != 6)
        {
            return false;
        }

        foreach (char caracter in limpio)
        {
            // char.IsDigit also accepts non-ASCII Unicode digits.
            if (!char.IsDigit(caracter))
            {
                return false;
            }
        }

        Totp verificador = new(secretBytes.ToArray(), step: 30, mode: OtpHashMode.Sha1, totpSize: 6);
        // This window accepts the previous, current and next 30-second step, roughly ±30 s of
        // clock drift.
        VerificationWindow ventana = new(previous: 1, future: 1);
        if (!verificador.VerifyTotp(limpio, out long contadorReal, ventana))
        {
            return false;
        }

        contadorAceptado = contadorReal;
        // contadorAceptado is set even when this returns false, so callers must store it only on a
        // true result. A replayed code has a counter equal to the last one and fails.
        return contadorAceptado > ultimoContadorAceptado;
    }
}
