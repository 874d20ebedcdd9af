using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Services;

namespace SabioAPI.Extensions
{
    /// <summary>
    /// Middleware que registra en el log los requests con alto uso de memoria
    /// </summary>
    public class GCMemoryMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly string[] _excludedPaths;

        // Propiedades configurables con valores por defecto seguros
        private bool EnableMemoryMonitoring => _configuration.GetValue<bool>("Settings:Monitoring:EnableMemoryMonitoring", false); // Por defecto OFF
        private bool EnableHttpSizeMonitoring => _configuration.GetValue<bool>("Settings:Monitoring:EnableHttpSizeMonitoring", false); // Por defecto OFF
        private int HighMemoryThresholdMB => _configuration.GetValue<int>("Settings:Monitoring:HighMemoryThresholdMB", 100);
        private int ModerateMemoryThresholdMB => _configuration.GetValue<int>("Settings:Monitoring:ModerateMemoryThresholdMB", 50);

        private readonly IConfiguration _configuration;

        public GCMemoryMiddleware(RequestDelegate next, string[] excludedPaths, IConfiguration configuration)
        {
            _next = next;
            _excludedPaths = excludedPaths;
            _configuration = configuration;

        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Si el monitoreo de memoria está deshabilitado, ejecutar request sin monitoreo
            if (!EnableMemoryMonitoring)
            {
                await _next(context);
                return;
            }

            // GC.GetTotalMemory covers the whole process, so the delta also includes allocations
            // by concurrent requests and drops after a collection.
            var stopwatch = Stopwatch.StartNew();
            var initialMemory = GC.GetTotalMemory(false);
            long responseSize = 0;

            try
            {
                // Skip endpoints que no necesitan monitoreo
                var path = context.Request.Path.Value?.ToLower() ?? "";
                // Excluded prefixes are compared against the lowercased path, so entries should be
                // lowercase.
                if (Array.Exists(_excludedPaths, exclude => path.StartsWith(exclude)))
                {
                    await _next(context);
                    return;
                }

                // Monitoreo de tamaño HTTP si está habilitado
                if (EnableHttpSizeMonitoring)
                {
                    var originalBodyStream = context.Response.Body;
                    // The response is buffered in memory to measure its size, then copied to the
                    // real stream, which adds the full body to memory.
                    using var responseBody = new MemoryStream();
                    context.Response.Body = responseBody;
                    try
                    {
                        await _next(context);

                        responseSize = responseBody.Length;
                        responseBody.Seek(0, SeekOrigin.Begin);
                        await responseBody.CopyToAsync(originalBodyStream);
                    }
                    finally
                    {
                        // The original stream is restored whether or not the next handler throws.
                        context.Response.Body = originalBodyStream;
                    }
                }
                else
                {
                    // Ejecutar request sin monitoreo de tamaño HTTP
                    await _next(context);
                }
                
                stopwatch.Stop();
                var finalMemory = GC.GetTotalMemory(false);
                var memoryDelta = finalMemory - initialMemory;

                // Umbrales configurables (convertir a bytes)
                var highThreshold = HighMemoryThresholdMB * 1024 * 1024;
                var moderateThreshold = ModerateMemoryThresholdMB * 1024 * 1024;

                // Loguear solo requests de muy alto uso de memoria
                if (memoryDelta > highThreshold) // Más de umbral alto
                {
                    // Example: a delta of 157286400 bytes logs as 150.00 MB.
                    var memoryMB = memoryDelta / 1024.0 / 1024.0;
                    
                    // Si está habilitado el monitoreo HTTP, incluir tamaño de respuesta
                    if (EnableHttpSizeMonitoring && responseSize > 0)
                    {
                        var responseKB = responseSize / 1024.0;
                        MyLogger.logger.Warning(
                            "🔥 Request alta memoria: {Method} {Path} | Servidor: {MemoryMB:F2}MB | HTTP: {ResponseKB:F0}KB | {Duration}ms", 
                            context.Request.Method, context.Request.Path, memoryMB, responseKB, stopwatch.ElapsedMilliseconds);
                    }
                    else
                    {
                        MyLogger.logger.Warning(
                            "🔥 Request alta memoria: {Method} {Path} | Servidor: {MemoryMB:F2}MB | {Duration}ms", 
                            context.Request.Method, context.Request.Path, memoryMB, stopwatch.ElapsedMilliseconds);
                    }
                }
                // Requests normales no generan log
            }
            catch (Exception ex)
            {
                // Exceptions from later middleware are logged and rethrown, so they still
                // propagate further.
                MyLogger.logger.Error(ex, "Error en GCMemoryMiddleware");
                throw;
            }
        }
    }

    /// <summary>
    /// Extension method para facilitar el uso del middleware
    /// </summary>
    public static class GCMemoryMiddlewareExtensions
    {
        public static IApplicationBuilder UseGCMemoryManagement(this IApplicationBuilder builder, string[]? excludedPaths = null)
        {
            // Default exclusions apply only when the caller passes null.
            excludedPaths ??= new[] { "/swagger", "/health", "/favicon.ico", "/metrics" };
            var configuration = builder.ApplicationServices.GetRequiredService<IConfiguration>();
            return builder.UseMiddleware<GCMemoryMiddleware>(excludedPaths, configuration);
        }
    }
}
