/*
 * Tests how the MFA key-encryption key is read from Settings:Mfa:Kek. It must be base64 that
 * decodes to exactly 32 bytes, and surrounding spaces are ignored.
 */
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Mfa;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// TryGetValidatedKek returns null on success and a message on failure.
/// GetConfigurationProblemMessage reports a problem for the same inputs.
/// </summary>
public class MfaKekValidatorTests
{
    private static IConfiguration Config(string? kek)
        => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Settings:Mfa:Kek"] = kek }).Build();

    [Fact]
    public void Acepta_una_clave_base64_de_32_bytes()
    {
        // The bytes 1 through 32 make a 32-byte key. The spaces added around its base64 form are
        // ignored when it is read.
        byte[] clave = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        Assert.Null(MfaKekValidator.TryGetValidatedKek(Config(" " + Convert.ToBase64String(clave) + " "), out byte[]? leida));
        Assert.Equal(clave, leida);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("no-es-base64!")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAA==")] // 16 bytes
    public void Rechaza_clave_ausente_invalida_o_que_no_mide_32_bytes(string? kek)
    {
        // Every rejected case also sets the out key to null, so a failed read never hands back a
        // partial key.
        Assert.NotNull(MfaKekValidator.TryGetValidatedKek(Config(kek), out byte[]? leida));
        Assert.Null(leida);
        Assert.NotNull(MfaKekValidator.GetConfigurationProblemMessage(Config(kek)));
    }
}
