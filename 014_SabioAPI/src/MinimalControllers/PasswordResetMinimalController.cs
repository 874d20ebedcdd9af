/*
 * Handles the three password-recovery steps (sending a code, validating it and changing the
 * password) as POST endpoints that run the same two guards before calling the reset service. First
 * comes a per-IP counter kept in one static dictionary shared by all three routes, so up to five
 * calls in total per minute are allowed from one address. Then the alias is rejected with 400 if
 * it is the showcase base, before any user lookup. The service result maps to 200 or 400 from its
 * Success flag.
 */
using SabioAPI.Services;
using QuataTia.DTOs.Login;
using QuataTia.Piezas;

namespace SabioAPI.MinimalControllers;

public class PasswordResetMinimalController
{
    // Rate-limit en memoria por IP (no persiste entre reinicios; aceptable en el programa).
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, RateLimitEntry> _rateLimitCache = new();
    /// <summary>
    /// A count above this within one window is refused; the sixth request in a window gets 429.
    /// </summary>
    private const int MAX_REQUESTS_PER_MINUTE = 5;
    private const int RATE_LIMIT_WINDOW_SECONDS = 60;

    public static void Map(WebApplication app)
    {
        app.MapPost("/cuenta/recuperar-clave/enviar-codigo", async (HttpContext context, [Microsoft.AspNetCore.Mvc.FromBody] RecuperarClaveEnviarCodigoDTO dto, [Microsoft.AspNetCore.Mvc.FromServices] IPasswordResetService service) =>
        {
            // The rate check runs before the alias check, so a rejected showcase alias still uses
            // up a slot.
            var rateLimitResult = CheckRateLimit(context);
            if (rateLimitResult != null) return rateLimitResult;

            var sinIngreso = SinIngreso(dto.Alias);
            if (sinIngreso != null) return sinIngreso;

            var result = await service.EnviarCodigoAsync(dto);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        app.MapPost("/cuenta/recuperar-clave/validar-codigo", async (HttpContext context, [Microsoft.AspNetCore.Mvc.FromBody] RecuperarClaveValidarCodigoDTO dto, [Microsoft.AspNetCore.Mvc.FromServices] IPasswordResetService service) =>
        {
            var rateLimitResult = CheckRateLimit(context);
            if (rateLimitResult != null) return rateLimitResult;

            var sinIngreso = SinIngreso(dto.Alias);
            if (sinIngreso != null) return sinIngreso;

            var result = await service.ValidarCodigoAsync(dto);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        app.MapPost("/cuenta/recuperar-clave/cambiar", async (HttpContext context, [Microsoft.AspNetCore.Mvc.FromBody] RecuperarClaveCambiarDTO dto, [Microsoft.AspNetCore.Mvc.FromServices] IPasswordResetService service) =>
        {
            var rateLimitResult = CheckRateLimit(context);
            if (rateLimitResult != null) return rateLimitResult;

            var sinIngreso = SinIngreso(dto.Alias);
            if (sinIngreso != null) return sinIngreso;

            var result = await service.CambiarClaveAsync(dto);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });
    }

    /// <summary>
    /// La base vitrina no tiene ingreso con usuario.
    /// Responde 400 limpio antes de buscar usuario alguno.
    /// </summary>
    private static IResult? SinIngreso(string alias)
    {
        // Returning null means "go on"; callers stop only on a non-null result.
        if (CatalogoPiezas.EsAliasVitrina(alias))
            return Results.BadRequest(new RecuperarClaveResponseDTO
            {
                Success = false,
                Message = "Esta base es la vitrina de portal-demo.example: se abre desde la página, no tiene ingreso con usuario."
            });

        return null;
    }

    private static IResult? CheckRateLimit(HttpContext context)
    {
        // All callers with no remote address share the single "unknown" bucket.
        var ip = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var now = DateTime.UtcNow;

        _rateLimitCache.AddOrUpdate(ip,
            _ => new RateLimitEntry { Count = 1, WindowStart = now },
            (_, existing) =>
            {
                // The window is fixed, not sliding. For example, a first call at 0 s and four more
                // by 50 s bring Count to 5, and a call at 61 s resets Count to 1 instead of
                // dropping only the older calls.
                if ((now - existing.WindowStart).TotalSeconds > RATE_LIMIT_WINDOW_SECONDS)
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

        // Refused calls still raise Count but leave WindowStart unchanged, so the address is
        // allowed again once 60 seconds have passed since the window began.
        if (_rateLimitCache.TryGetValue(ip, out var entry) && entry.Count > MAX_REQUESTS_PER_MINUTE)
        {
            return Results.StatusCode(StatusCodes.Status429TooManyRequests);
        }

        // Limpiar entradas viejas ocasionalmente
        if (_rateLimitCache.Count > 1000)
        {
            // Pruning only runs when more than 1000 addresses are tracked, and it removes only
            // entries whose window began over two windows (120 s) ago.
            var oldKeys = _rateLimitCache
                .Where(kv => (now - kv.Value.WindowStart).TotalSeconds > RATE_LIMIT_WINDOW_SECONDS * 2)
                .Select(kv => kv.Key)
                .ToList();
            foreach (var key in oldKeys)
                _rateLimitCache.TryRemove(key, out _);
        }

        return null;
    }

    private class RateLimitEntry
    {
        public int Count { get; set; }
        public DateTime WindowStart { get; set; }
    }
}
