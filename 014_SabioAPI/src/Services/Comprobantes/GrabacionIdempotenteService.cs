/*
 * Runs a save callback at most once per caller and client key, and replays the stored result on
 * retries. Two static stores are shared by every instance: a cache keeps successful results for 24
 * hours, and a concurrent dictionary marks running saves so that a simultaneous call gets the
 * enCurso reply. Consultar reports a key's state from the same two stores.
 */
using SabioAPI.Services;
using System.Collections.Concurrent;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using QuataTia.DTOs.Comprobantes;
namespace SabioAPI.Services.Comprobantes;
/// <summary>
/// Garantiza una sola grabación por clave de idempotencia: reintentos y grabaciones
/// concurrentes de la misma clave reciben el mismo resultado sin grabar de nuevo.
/// </summary>
public sealed class GrabacionIdempotenteService : ServiceErrorBase, IGrabacionIdempotenteService
{
    private static readonly MemoryCache Grabadas = new(new MemoryCacheOptions());
    private static readonly TimeSpan Retencion = TimeSpan.FromHours(24);
    private static readonly ConcurrentDictionary<string, byte> EnCursoPorClave = new();
    private readonly IHttpContextAccessor _httpContextAccessor;

    public GrabacionIdempotenteService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// A blank key skips all deduplication and simply runs grabar.
    /// </summary>
    public async Task<T> EjecutarAsync<T>(string? clave, Func<Task<T>> grabar, Func<T, bool> esExito, Func<T> enCurso) where T : class
    {
        var completa = ClaveCompleta(clave);
        if (completa is null)
        {
            return await grabar();
        }

        if (Grabadas.TryGetValue(completa, out T? previa) && previa is not null)
        {
            return previa;
        }

        // TryAdd works as the lock: only the caller that inserts the marker goes on, and the
        // others get enCurso() at once without waiting.
        if (!EnCursoPorClave.TryAdd(completa, 0))
        {
            return enCurso();
        }

        try
        {
            // The cache is checked again because another call may have stored its result between
            // the first lookup and the TryAdd.
            if (Grabadas.TryGetValue(completa, out previa) && previa is not null)
            {
                return previa;
            }

            var resultado = await grabar();
            // Failed results are not cached, so a retry with the same key saves again. A cache
            // error is only logged, and the result is still returned.
            if (esExito(resultado))
            {
                try
                {
                    Grabadas.Set(completa, resultado, Retencion);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "No se pudo recordar la grabación idempotente {Clave}", completa);
                }
            }

            return resultado;
        }
        finally
        {
            // This runs even if grabar throws, so the key is freed for a later retry.
            EnCursoPorClave.TryRemove(completa, out _);
        }
    }

    public (EstadoGrabacionIdempotente Estado, object? Resultado) Consultar(string? clave)
    {
        var completa = ClaveCompleta(clave);
        if (completa is null)
        {
            return (EstadoGrabacionIdempotente.Desconocida, null);
        }

        if (Grabadas.TryGetValue(completa, out var previa) && previa is not null)
        {
            return (EstadoGrabacionIdempotente.Grabada, previa);
        }

        // Desconocida also covers blank keys, failed saves and entries past the 24-hour retention.
        return EnCursoPorClave.ContainsKey(completa)
            ? (EstadoGrabacionIdempotente.EnCurso, null)
            : (EstadoGrabacionIdempotente.Desconocida, null);
    }

    private string? ClaveCompleta(string? clave)
    {
        if (string.IsNullOrWhiteSpace(clave))
        {
            return null;
        }

        var clavLocal = clave.Trim();
        // Keys are trimmed and cut to 64 characters, so two keys that share their first 64
        // characters collide.
        if (clavLocal.Length > 64)
        {
            clavLocal = clavLocal[..64];
        }

        var claims = _httpContextAccessor.HttpContext?.User?.Claims;
        var alias = claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant() ?? "?";
        var tipo = claims?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value ?? "?";
        var user = claims?.FirstOrDefault(c => c.Type == "UserId")?.Value ?? "?";
        // The key is scoped by claims, and a missing claim becomes "?": key " k1 " with alias "AB"
        // and no other claims gives "grabacion-idempotente:ab:?-?:k1".
        return $"grabacion-idempotente:{alias}:{tipo}-{user}:{clavLocal}";
    }
}
