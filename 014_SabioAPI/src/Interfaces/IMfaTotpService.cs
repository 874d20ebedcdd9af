namespace SabioAPI.Interfaces;

/// <summary>
/// TOTP de MFA: generación del secreto y verificación de códigos.
/// </summary>
public interface IMfaTotpService
{
    /// <summary>
    /// Secreto nuevo (bytes en claro y texto Base32) y los datos para darlo de alta en una
    /// app autenticadora.
    /// </summary>
    (byte[] Secreto, string Uri, byte[] PngQR) GenerarSecretoYUri(string accountName, string issuer);

    /// <summary>
    /// Verifica un código contra el secreto. <paramref name="ultimoContadorAceptado"/> y
    /// <paramref name="contadorAceptado"/> permiten rechazar un contador ya usado.
    /// </summary>
    bool Verificar(ReadOnlySpan<byte> secretBytes, string codigo, long ultimoContadorAceptado, out long contadorAceptado);
}
