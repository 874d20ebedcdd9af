using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SabioAPI.Services.Mfa;

namespace SabioAPI.Extensions
{
    /// <summary>
    /// El token temporal de MFA (<c>token_use=mfa_temp</c>) se firma con la misma llave que el de la sesión,
    /// así que la autenticación JWT lo da por bueno. Sólo sirve para terminar el MFA: fuera de
    /// <c>/cuenta/mfa/</c> se rechaza con 401 antes de llegar a ningún endpoint. Va después de
    /// UseAuthentication.
    /// </summary>
    public static class MfaTempTokenGateMiddlewareExtensions
    {
        public static IApplicationBuilder UseMfaTempTokenGate(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                if (context.User?.Identity?.IsAuthenticated == true
                    && context.User.FindFirst(MfaPendingTokenService.ClaimTokenUse)?.Value == MfaPendingTokenService.TokenUseMfaTemp
                    && !context.Request.Path.StartsWithSegments("/cuenta/mfa"))
                {
                    MyLogger.logger.Warning("Token temporal de MFA usado fuera de /cuenta/mfa ({Alias}): {Ruta}",
                        context.User.FindFirst("Alias")?.Value, context.Request.Path.Value);
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                await next();
            });
        }
    }
}
