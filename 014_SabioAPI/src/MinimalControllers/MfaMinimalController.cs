/*
 * Exposes three POST endpoints that take a user through TOTP two-factor setup and sign-in, each
 * authorized by a short-lived pending-MFA bearer token rather than a full session. iniciar-enrol
 * generates a secret, encrypts it and places the ciphertext in a new five-minute enroll token,
 * returned with a QR image. confirmar-enrol reads that secret back from the token, checks a code
 * and writes the re-encrypted secret to the user's row. verificar reads the stored secret and last
 * counter, checks a code and saves the new counter. confirmar-enrol needs the token from
 * iniciar-enrol; both code-checking endpoints share a static per-IP rate limiter and end by asking
 * the login service for the final JWT.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SabioAPI.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Mfa;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Login;
using System.Security.Claims;

namespace SabioAPI.MinimalControllers;

public static class MfaMinimalController
{
    /// <summary>
    /// With the 60-second window, an IP may make 10 checked requests; the 11th inside the same
    /// window gets a 429.
    /// </summary>
    private const int MaxRequestsPerMinute = 10;
    private const int RateLimitWindowSeconds = 60;

    /// <summary>
    /// Process-wide and keyed by the remote IP string. confirmar-enrol and verificar draw from the
    /// same budget. Because it lives only in this static field, counts reset when the process
    /// restarts and are not shared between separate processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RateLimitEntry> RateLimitCache = new();

    /// <summary>
    /// Builds a 503 JSON body in the enrollment response shape, so failures of iniciar-enrol keep
    /// the same DTO type as its success result.
    /// </summary>
    private static IResult MfaKekServiceUnavailableEnrollment(string servidorDetalleUsuario) =>
        Results.Json(
            new MfaEnrolInicioResponseDTO
            {
                Success = false,
                Error = new ErrorModelDTO
                {
                    StatusCode = 503,
                    ErrorTitle = "https://httpstatuses.com/503",
                    Detail = servidorDetalleUsuario
                }
            },
            statusCode: 503);

    /// <summary>
    /// Same 503 payload, but in the authentication response shape used by the two endpoints whose
    /// success also returns that DTO.
    /// </summary>
    private static IResult MfaKekServiceUnavailableSession(string servidorDetalleUsuario) =>
        Results.Json(
            new AuthenticationResponseDTO
            {
                Success = false,
                Error = new ErrorModelDTO
                {
                    StatusCode = 503,
                    ErrorTitle = "https://httpstatuses.com/503",
                    Detail = servidorDetalleUsuario
                }
            },
            statusCode: 503);

    /// <summary>
    /// Registers the endpoints. Services are injected per request, and the two confirming endpoints
    /// bind their code from the JSON body.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapPost("/cuenta/mfa/iniciar-enrol", async (
            HttpContext context,
            IConfiguration configuration,
            IMfaCryptoService crypto,
            IMfaTotpService totp) =>
        {
            var token = ReadBearer(context);
            // A missing header becomes an empty string, so validation fails instead of receiving
            // null. Only tokens whose mfa_pending claim is "enroll" pass, so a verify token cannot
            // start enrollment.
            var principal = MfaPendingTokenService.ValidateMfaTempToken(configuration, token ?? "");
            if (principal == null || principal.FindFirst("mfa_pending")?.Value != "enroll")
                return Results.Unauthorized();

            var alias = principal.FindFirst("Alias")?.Value ?? "";
            if (!int.TryParse(principal.FindFirst("UserId")?.Value, out var userId))
                return Results.Unauthorized();

            // The authenticator account label prefers the token's mfa_totp_account claim. When
            // that claim is missing or blank it falls back to "user" plus the id, so user 42
            // becomes "user42"; either value is combined with the alias.
            var cuentaTotp = principal.FindFirst("mfa_totp_account")?.Value?.Trim();
            var cuenta = MfaTotpService.Cuenta(
                !string.IsNullOrEmpty(cuentaTotp) ? cuentaTotp! : $"user{userId}",
                alias);

            // The key configuration is checked before anything is generated, so a misconfigured
            // server answers 503 without creating a secret.
            var kekProblem = MfaKekValidator.GetConfigurationProblemMessage(configuration);
            if (kekProblem != null)
            {
                MyLogger.logger.Warning("[MFA] iniciar-enrol rechazado: {Razon}", kekProblem);
                return MfaKekServiceUnavailableEnrollment(
                    "La clave MFA del servidor no está configurada (Settings:Mfa:Kek). Pedí soporte.");
            }

            // The issuer label shown in authenticator apps depends on the edition flag.
            var emisor = Edicion.EsIbis ? Edicion.Nombre : "MelvaZaWeb";
            var (secret, uri, png) = totp.GenerarSecretoYUri(cuenta, emisor);
            string enc;
            try
            {
                // Encrypt can still throw InvalidOperationException at use time, even after the
                // configuration check passed. That case gets the same 503 answer.
                enc = crypto.Encrypt(secret);
            }
            catch (InvalidOperationException ex)
            {
                MyLogger.logger.Warning(ex, "[MFA] iniciar-enrol: fallo KEK.");
                return MfaKekServiceUnavailableEnrollment(
                    "La clave MFA del servidor no está configurada correctamente. Pedí soporte.");
            }
            // The encrypted secret travels only inside this five-minute enroll token and is not
            // stored in the database yet. The account claim is carried forward only when it was
            // non-blank.
            var tempToken = MfaPendingTokenService.CreateMfaTempToken(configuration, alias, userId, "enroll", enc, TimeSpan.FromMinutes(5),
                string.IsNullOrWhiteSpace(cuentaTotp) ? null : cuentaTotp);
            // The PNG is base64-encoded for JSON. The client shows the QR and must send
            // MfaTempToken as the bearer token to confirmar-enrol.
            var dto = new MfaEnrolInicioResponseDTO
            {
                Success = true,
                OtpAuthUrl = uri,
                QrPngBase64 = Convert.ToBase64String(png),
                MfaTempToken = tempToken,
            };
            return Results.Ok(dto);
        });

        app.MapPost("/cuenta/mfa/confirmar-enrol", async (
            HttpContext context,
            IConfiguration configuration,
            ISabioDbContextFactory dbFactory,
            IMfaCryptoService crypto,
            IMfaTotpService totp,
            ILoginService loginService,
            [FromBody] MfaConfirmarEnrolDTO dto) =>
        {
            // The rate check runs before token validation, so requests with invalid tokens also
            // use up the IP's budget.
            var rateCheck = CheckRateLimit(context);
            if (rateCheck != null)
                return rateCheck;

            var token = ReadBearer(context);
            var principal = MfaPendingTokenService.ValidateMfaTempToken(configuration, token ?? "");
            if (principal == null || principal.FindFirst("mfa_pending")?.Value != "enroll")
                return Results.Unauthorized();

            // mfa_secret_enc is the claim written by iniciar-enrol; without it the token did not
            // come from that step.
            var enc = principal.FindFirst("mfa_secret_enc")?.Value;
            if (string.IsNullOrEmpty(enc))
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 400,
                        ErrorTitle = "https://httpstatuses.com/400",
                        Detail = "Falta enrolamiento: llamar primero a iniciar-enrol."
                    }
                });

            var alias = principal.FindFirst("Alias")?.Value ?? "";
            if (!int.TryParse(principal.FindFirst("UserId")?.Value, out var userId))
                return Results.Unauthorized();

            byte[] secret;
            try
            {
                // InvalidOperationException is treated as a key-configuration problem (503), and
                // any other exception as a bad or corrupt token (400). The specific catch must
                // stay ahead of the general one.
                secret = crypto.Decrypt(enc);
            }
            catch (InvalidOperationException ex)
            {
                MyLogger.logger.Warning(ex, "MFA confirmar-enrol: KEK incorrecta.");
                return MfaKekServiceUnavailableSession(
                    "La clave MFA del servidor no está configurada correctamente. Pedí soporte.");
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "MFA confirmar-enrol: no se pudo descifrar secreto temporal.");
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 400,
                        ErrorTitle = "https://httpstatuses.com/400",
                        Detail = "Token de enrolamiento inválido o corrupto."
                    }
                });
            }

            // Passes 0 as the previous counter, since nothing is stored for this user yet. step
            // receives the counter reported by the service and is saved below.
            if (!totp.Verificar(secret, dto.Codigo ?? "", 0, out var step))
            {
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 400,
                        ErrorTitle = "https://httpstatuses.com/400",
                        Detail = "Código TOTP incorrecto."
                    }
                });
            }

            string dbSecret;
            try
            {
                // The plaintext secret is encrypted again for storage, rather than reusing the
                // ciphertext from the token.
                dbSecret = crypto.Encrypt(secret);
            }
            catch (InvalidOperationException ex)
            {
                MyLogger.logger.Warning(ex, "MFA confirmar-enrol: KEK incorrecta en Encrypt.");
                return MfaKekServiceUnavailableSession(
                    "La clave MFA del servidor no está configurada correctamente. Pedí soporte.");
            }
            try
            {
                // The database is chosen by the lowercased alias taken from the token.
                using var db = dbFactory.CreateDbContext(alias.ToLower())!;
                var euid = (short)userId;
                // Updates the row directly without loading it. It stores the secret, enables MFA,
                // stamps the UTC enrollment time, clears the forced re-enrol flag and seeds the
                // last counter with the verified step, which verificar later reads. If no row
                // matches, nothing is written and the flow still continues to issue the JWT.
                await db.Usuarios.Where(u => u.Numero == euid)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(u => u.Mfa_Secret, dbSecret)
                        .SetProperty(u => u.Mfa_Habilitado, true)
                        .SetProperty(u => u.Mfa_Fecha_Alta, DateTime.UtcNow)
                        .SetProperty(u => u.Mfa_Forzar_Reenrol, false)
                        .SetProperty(u => u.Mfa_Ultimo_Contador, step));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "MFA confirmar-enrol: error al persistir USUARIOS.");
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 500,
                        ErrorTitle = "https://httpstatuses.com/500",
                        Detail = "No se pudo guardar el MFA."
                    }
                });
            }

            // The session JWT is built only after the save succeeds; its Success flag chooses
            // between 200 and 400.
            var final = await loginService.BuildInternoJwtAfterMfaAsync(alias, userId);
            return final.Success ? Results.Ok(final) : Results.BadRequest(final);
        });

        app.MapPost("/cuenta/mfa/verificar", async (
            HttpContext context,
            IConfiguration configuration,
            ISabioDbContextFactory dbFactory,
            IMfaCryptoService crypto,
            IMfaTotpService totp,
            ILoginService loginService,
            [FromBody] MfaVerificarDTO dto) =>
        {
            var rateCheck = CheckRateLimit(context);
            if (rateCheck != null)
                return rateCheck;

            var token = ReadBearer(context);
            var principal = MfaPendingTokenService.ValidateMfaTempToken(configuration, token ?? "");
            // Only tokens marked "verify" are accepted here, so an enroll token cannot skip
            // straight to sign-in.
            if (principal == null || principal.FindFirst("mfa_pending")?.Value != "verify")
                return Results.Unauthorized();

            var alias = principal.FindFirst("Alias")?.Value ?? "";
            if (!int.TryParse(principal.FindFirst("UserId")?.Value, out var userId))
                return Results.Unauthorized();

            string enc;
            long? anterior;
            try
            {
                using var db = dbFactory.CreateDbContext(alias.ToLower())!;
                var euid = (short)userId;
                // Projects only the secret and last counter without change tracking, because the
                // counter is written later by a separate update statement.
                var u = await db.Usuarios.AsNoTracking().Where(x => x.Numero == euid)
                    .Select(x => new { x.Mfa_Secret, x.Mfa_Ultimo_Contador })
                    .FirstOrDefaultAsync();
                // A missing user or an empty stored secret means MFA was never enrolled, which
                // returns 400.
                if (u == null || string.IsNullOrEmpty(u.Mfa_Secret))
                {
                    return Results.BadRequest(new AuthenticationResponseDTO
                    {
                        Success = false,
                        Error = new ErrorModelDTO
                        {
                            StatusCode = 400,
                            ErrorTitle = "https://httpstatuses.com/400",
                            Detail = "MFA no configurado para este usuario."
                        }
                    });
                }

                enc = u.Mfa_Secret;
                anterior = u.Mfa_Ultimo_Contador;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "MFA verificar: error al leer USUARIOS.");
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 500,
                        ErrorTitle = "https://httpstatuses.com/500",
                        Detail = "Error al leer MFA."
                    }
                });
            }

            byte[] secret;
            try
            {
                secret = crypto.Decrypt(enc);
            }
            catch (InvalidOperationException ex)
            {
                MyLogger.logger.Warning(ex, "MFA verificar: KEK incorrecta.");
                return MfaKekServiceUnavailableSession(
                    "La clave MFA del servidor no está configurada correctamente. Pedí soporte.");
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "MFA verificar: no se pudo descifrar MFA_SECRET.");
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 400,
                        ErrorTitle = "https://httpstatuses.com/400",
                        Detail = "Secreto MFA inválido en base de datos."
                    }
                });
            }

            // A null stored counter is passed as 0. The step matched by the service is written
            // back below.
            if (!totp.Verificar(secret, dto.Codigo ?? "", anterior ?? 0, out var step))
            {
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 400,
                        ErrorTitle = "https://httpstatuses.com/400",
                        Detail = "Código TOTP incorrecto."
                    }
                });
            }

            try
            {
                using var db = dbFactory.CreateDbContext(alias.ToLower())!;
                var euid = (short)userId;
                // Saves the matched step as the new last counter before the JWT is issued; if this
                // update throws, no token is returned.
                await db.Usuarios.Where(u => u.Numero == euid)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(u => u.Mfa_Ultimo_Contador, step));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "MFA verificar: error al actualizar contador.");
                return Results.BadRequest(new AuthenticationResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        StatusCode = 500,
                        ErrorTitle = "https://httpstatuses.com/500",
                        Detail = "Error al actualizar MFA."
                    }
                });
            }

            var final = await loginService.BuildInternoJwtAfterMfaAsync(alias, userId);
            return final.Success ? Results.Ok(final) : Results.BadRequest(final);
        });
    }

    /// <summary>
    /// The "Bearer " prefix is matched case-insensitively and the rest is trimmed, so "bearer  abc
    /// " yields "abc". A missing header or any other scheme gives null.
    /// </summary>
    private static string? ReadBearer(HttpContext context)
    {
        var auth = context.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(auth) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        return auth["Bearer ".Length..].Trim();
    }

    private static IResult? CheckRateLimit(HttpContext context)
    {
        // Connections with no remote address all share the "unknown" bucket.
        var clientIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var now = DateTime.UtcNow;

        // A new IP starts at count 1. An existing entry resets to 1 once more than 60 seconds have
        // passed since its window start; otherwise its count goes up by one. This is a fixed
        // window: if it opens at 0s and 10 requests arrive by 59s, one at 59.5s is refused, and
        // one at 61s restarts the count at 1.
        RateLimitCache.AddOrUpdate(
            clientIp,
            _ => new RateLimitEntry { Count = 1, WindowStart = now },
            (_, existing) =>
            {
                if ((now - existing.WindowStart).TotalSeconds > RateLimitWindowSeconds)
                {
                    existing.Count = 1;
                    existing.WindowStart = now;
                }
                else
                {
                    existing.Count++;
                }

                return existing;
            });

        // Reads the entry back after the update and refuses counts above 10. The refused request
        // has already been counted.
        if (RateLimitCache.TryGetValue(clientIp, out var current) && current.Count > MaxRequestsPerMinute)
            return Results.StatusCode(429);

        // Cleanup runs only when more than 1000 IPs are tracked. It removes entries whose window
        // started more than 120 seconds ago. A refused request returns before reaching this point,
        // so it never triggers cleanup.
        if (RateLimitCache.Count > 1000)
        {
            var expired = RateLimitCache
                .Where(kv => (now - kv.Value.WindowStart).TotalSeconds > RateLimitWindowSeconds * 2)
                .Select(kv => kv.Key)
                .ToList();
            foreach (var key in expired)
                RateLimitCache.TryRemove(key, out _);
        }

        return null;
    }

    /// <summary>
    /// A mutable entry, changed in place by the update delegate of AddOrUpdate.
    /// </summary>
    private sealed class RateLimitEntry
    {
        public int Count { get; set; }
        public DateTime WindowStart { get; set; }
    }
}
