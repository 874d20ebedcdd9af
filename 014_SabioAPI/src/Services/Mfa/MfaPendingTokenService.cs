/*
 * Issues and checks a short-lived JWT, signed with HMAC-SHA256, that is handed out after a valid
 * user and password while MFA still has to be enrolled or verified. CreateMfaTempToken builds the
 * claims and signs them with the Settings:Llave key. ValidateMfaTempToken checks the signature
 * with that same key and the expiry with no clock skew. It then accepts the token only when
 * token_use is mfa_temp and mfa_pending is enroll or verify.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace SabioAPI.Services.Mfa;

/// <summary>
/// JWT temporal tras usuario+contraseña válidos cuando falta configurar MFA o verificar TOTP.
/// </summary>
public static class MfaPendingTokenService
{
    public const string ClaimTokenUse = "token_use";
    public const string TokenUseMfaTemp = "mfa_temp";
    public const string ClaimMfaPending = "mfa_pending";
    public const string ClaimMfaSecretEnc = "mfa_secret_enc";
    public const string ClaimMfaTotpAccount = "mfa_totp_account";

    public static string CreateMfaTempToken(
        IConfiguration configuration,
        string alias,
        int userId,
        string mfaPending,
        string mfaSecretEnc,
        TimeSpan lifetime,
        string? mfaTotpAccountLabel = null)
    {
        List<Claim> claims =
        [
            new(ClaimTokenUse, TokenUseMfaTemp),
            new(ClaimMfaPending, mfaPending),
            new("Alias", alias),
            new("UserId", userId.ToString(), ClaimValueTypes.Integer32)
        ];
        // The account label is trimmed and added only when it is not blank.
        if (!string.IsNullOrWhiteSpace(mfaTotpAccountLabel))
        {
            claims.Add(new Claim(ClaimMfaTotpAccount, mfaTotpAccountLabel.Trim()));
        }

        // The secret claim is optional; a token without it still passes ValidateMfaTempToken.
        if (!string.IsNullOrEmpty(mfaSecretEnc))
        {
            claims.Add(new Claim(ClaimMfaSecretEnc, mfaSecretEnc));
        }

        SymmetricSecurityKey securityKey = new(Encoding.UTF8.GetBytes(configuration["Settings:Llave"]!));
        SigningCredentials credentials = new(securityKey, SecurityAlgorithms.HmacSha256);
        // With a five-minute lifetime, the token expires five minutes after UtcNow, and validation
        // rejects it from that instant on because ClockSkew is zero.
        DateTime expires = DateTime.UtcNow.Add(lifetime);
        JwtSecurityToken token = new(
            claims: claims,
            expires: expires,
            signingCredentials: credentials);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Valida firma y vigencia; comprueba <c>token_use=mfa_temp</c> y problema coherente
    /// (<c>enroll</c> o <c>verify</c>). No sustituye el JWT de login (API Key).
    /// </summary>
    public static ClaimsPrincipal? ValidateMfaTempToken(IConfiguration configuration, string? bearerToken)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            return null;
        }

        JwtSecurityTokenHandler handler = new();
        SymmetricSecurityKey key = new(Encoding.UTF8.GetBytes(configuration["Settings:Llave"]!));
        try
        {
            // Issuer and audience are not checked, so the token_use check below is what tells this
            // token apart from other tokens signed with the same key.
            ClaimsPrincipal principal = handler.ValidateToken(
                bearerToken,
                new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = key,
                    ClockSkew = TimeSpan.Zero,
                    RoleClaimType = "role"
                },
                out _);

            if (!string.Equals(principal.FindFirst(ClaimTokenUse)?.Value, TokenUseMfaTemp, StringComparison.Ordinal))
            {
                return null;
            }

            string? pending = principal.FindFirst(ClaimMfaPending)?.Value;
            // The comparison is exact, so a value such as "Enroll" is rejected.
            if (pending != "enroll" && pending != "verify")
            {
                return null;
            }

            return principal;
        }
        catch
        {
            // A bad signature, an expired token or a malformed token all end here as null.
            return null;
        }
    }
}
