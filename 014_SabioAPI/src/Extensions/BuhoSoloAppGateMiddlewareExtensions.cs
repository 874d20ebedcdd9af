using SabioAPI.Services.BuhoV2;
using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace SabioAPI.Extensions
{
    /// <summary>
    /// Una sesión marcada con <c>alcance=buho</c> sólo puede usar las rutas que permite
    /// <see cref="BuhoSoloApp.RutaPermitida"/>; lo que venga fuera se rechaza con 403 antes
    /// de llegar a ningún endpoint normal. Va después de UseAuthorization.
    /// </summary>
    public static class BuhoSoloAppGateMiddlewareExtensions
    {
        public static IApplicationBuilder UseBuhoSoloAppGate(this IApplicationBuilder app)
        {
            // Must run after authentication and authorization so context.User holds the session
            // claims.
            return app.Use(async (context, next) =>
            {
                bool autenticado = context.User?.Identity?.IsAuthenticated == true;

                if (autenticado)
                {
                    string? alcance = context.User!.FindFirst("alcance")?.Value;

                    // Only sessions with alcance exactly "buho" are restricted; other or missing
                    // scopes pass through.
                    if (alcance == "buho")
                    {
                        var path = context.Request.Path;
                        bool rutaOk = BuhoSoloApp.RutaPermitida(path);

                        if (!rutaOk)
                        {
                            MyLogger.logger.Warning(
                                "Sesión sólo Búho de {Usuario} ({Alias}) usada fuera de la app: {Ruta}",
                                context.User.FindFirst("User")?.Value,
                                context.User.FindFirst("Alias")?.Value,
                                path.Value);

                            // Ends the pipeline with an empty 403 body; next is never called.
                            context.Response.StatusCode = StatusCodes.Status403Forbidden;
                            return;
                        }
                    }
                }

                await next();
            });
        }
    }
}
