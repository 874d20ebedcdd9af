/*
 * Serves catalog JPEG requests whose file is not on disk by having the image cache service build
 * it from article data, then sending it with year-long cache headers. Paths that don't match the
 * catalog pattern, and files that already exist, go on to the next middleware untouched. For a
 * missing file, the cache service gets a loader that reads the image from the article service. The
 * file is checked again afterwards, and the response is 200 with the file, 404 if it is still
 * missing, or 500 if loading threw. The services are taken as InvokeAsync parameters, so they are
 * resolved for each request.
 */
using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SabioAPI.Extensions
{
    /// <summary>
    /// Middleware que intercepta requests a /images/catalogo/{alias}/{imageId}.{size}.jpg
    /// y si el archivo físico falta, consulta BD y crea el cache en disco (lazy loading).
    /// </summary>
    public class ImageFallbackMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IWebHostEnvironment _env;

        // Regex para matchear: /images/catalogo/{alias}/{imageId}.{size}.jpg
        private static readonly Regex ImagePathRegex = new(
            @"^/images/catalogo/(?<alias>[^/]+)/(?<imageId>\d+)\.(?<size>\d+)\.jpg$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        public ImageFallbackMiddleware(RequestDelegate next, IWebHostEnvironment env)
        {
            _next = next;
            _env = env;
        }

        public async Task InvokeAsync(HttpContext context, IStaticImageCacheService imageCacheService, IArticulosService articulosService)
        {
            var path = context.Request.Path.Value;

            var match = ImagePathRegex.Match(path);
            if (!match.Success)
            {
                await _next(context);
                return;
            }

            var alias = match.Groups["alias"].Value;
            // For "/images/catalogo/x1/042.300.jpg" this gives alias "x1", imageId 42 and size
            // 300.
            var imageId = int.Parse(match.Groups["imageId"].Value);
            var size = long.Parse(match.Groups["size"].Value);

            var webRoot = _env.WebRootPath ?? _env.ContentRootPath;
            // The name is rebuilt from the parsed numbers, so "042.300.jpg" is looked up on disk
            // as "42.300.jpg".
            var imagePath = Path.Combine(webRoot, "images", "catalogo", alias, $"{imageId}.{size}.jpg");

            if (File.Exists(imagePath))
            {
                await _next(context);
                return;
            }

            // Archivo no existe: consultar BD y crear cache
            try
            {
                var versionedUrl = await imageCacheService.GetVersionedImageUrlAsync(alias, imageId,
                    async () => await articulosService.LoadObtenerImagenConTamanioAsync(alias, imageId));

                // Both a URL and the file at this exact path are needed; a URL alone still ends in
                // the 404 below.
                if (versionedUrl != null && File.Exists(imagePath))
                {
                    context.Response.ContentType = "image/jpeg";
                    context.Response.Headers.Append("Cache-Control", "public,max-age=31536000,immutable");
                    // "R" writes the date in RFC 1123 form, as HTTP headers expect.
                    context.Response.Headers.Append("Expires", DateTime.UtcNow.AddYears(1).ToString("R"));
                    await context.Response.SendFileAsync(imagePath);
                    return;
                }

                // BD no tiene la imagen
                context.Response.StatusCode = 404;
                await context.Response.WriteAsync($"Image {imageId} not found for alias {alias}");
            }
            catch (Exception ex)
            {
                // The error is logged with alias and id, but the client only gets a generic 500
                // text.
                MyLogger.logger.Error(ex, "ImageFallback: Error cargando imagen - {alias}/{imageId}", alias, imageId);
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync("Error loading image");
            }
        }
    }

    /// <summary>
    /// Extension method para registrar el middleware
    /// </summary>
    public static class ImageFallbackMiddlewareExtensions
    {
        public static IApplicationBuilder UseImageFallback(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ImageFallbackMiddleware>();
        }
    }
}
