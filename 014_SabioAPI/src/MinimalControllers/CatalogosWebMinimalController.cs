/*
 * Publishes the web catalogs: listing, uploading, editing and deleting them for authenticated
 * users, plus anonymous routes that serve each catalog's JPG cover and PDF by alias and file name.
 * Every handler delegates to ICatalogosWebService and turns its Success flag into 200 or into JSON
 * carrying the service's error status, with 400 as the fallback. SinCache is applied to every
 * response except a cover that was found, which is sent instead with a one-year immutable cache.
 * The two form-based routes read multipart data directly from HttpContext and switch off
 * antiforgery validation.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc; // [FromRoute] / [FromServices]
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.CatalogosWeb;
using System.IO;
using System.Linq;

namespace SabioAPI.MinimalControllers;

public static class CatalogosWebMinimalController
{
    private static void SinCache(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers.Expires = "0";
    }

    public static void Map(WebApplication app)
    {
        /// <summary>Lista los catálogos publicados (Interno, Cliente o Vendedor).</summary>
        app.MapGet("/catalogos-web", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async (HttpContext context, [FromServices] ICatalogosWebService svc) =>
        {
            SinCache(context);
            var res = await svc.ListarAsync();
            return res.Success
                ? Results.Ok(res)
                : Results.Json(res, statusCode: res.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });

        /// <summary>Sube catálogos (form-data "files", opcional "numeroMarca"). Solo Interno.</summary>
        app.MapPost("/catalogos-web", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext context, [FromServices] ICatalogosWebService svc) =>
        {
            SinCache(context);
            // The form is read straight from the request rather than bound as a parameter, which
            // is why this route calls DisableAntiforgery.
            var form = context.Request.Form;
            var archivos = form.Files;
            if (archivos.Count == 0) return Results.BadRequest(new { message = "No se recibieron archivos." });
            // Only a value that parses as a positive integer is kept; a missing field, "abc", "0"
            // or "-3" all become null.
            var numeroMarca = int.TryParse(context.Request.Form["numeroMarca"], out var nm) && nm > 0 ? nm : (int?)null;

            var subidos = new List<CatalogoWebDTO>();
            // Files go to the service one at a time in the order they were received, each with the
            // same numeroMarca.
            foreach (var archivo in archivos)
            {
                var res = await svc.SubirAsync(archivo, numeroMarca);
                if (!res.Success)
                {
                    // The first failed upload ends the request with that file's error; files
                    // already passed to SubirAsync are not undone here, and the rest of the batch
                    // is not attempted.
                    return Results.Json(res, statusCode: res.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
                }
                // A successful result with a null Item is skipped, so the Items list in the
                // response can be shorter than the number of files sent.
                if (res.Item != null) subidos.Add(res.Item);
            }
            return Results.Ok(new CatalogosWebListadoResponseDTO { Success = true, Items = subidos });
        })
        .DisableAntiforgery();

        /// <summary>Edita el título (y opcionalmente reemplaza el archivo, conservando nombre). Solo Interno.</summary>
        app.MapPost("/catalogos-web/editar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext context, [FromServices] ICatalogosWebService svc) =>
        {
            SinCache(context);
            var form = context.Request.Form;
            // A missing archivo or nuevoTitulo field becomes an empty string, not null, because
            // StringValues.ToString returns empty when the field is absent.
            var req = new EditarCatalogoWebRequestDTO
            {
                Archivo = form["archivo"].ToString(),
                NuevoTitulo = form["nuevoTitulo"].ToString(),
                NumeroMarca = int.TryParse(form["numeroMarca"], out var nm) && nm > 0 ? nm : (int?)null
            };

            // Only the first uploaded file, if any, is used as the replacement; with no file,
            // FirstOrDefault passes null and only the title and brand are changed.
            var res = await svc.EditarAsync(req, form.Files.FirstOrDefault());
            return res.Success
                ? Results.Ok(res)
                : Results.Json(res, statusCode: res.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        })
        .DisableAntiforgery();

        /// <summary>Sirve la portada JPG de un catálogo (público para web externa). 404 si no existe.</summary>
        app.MapGet("/catalogos-web/portadas/{alias}/{archivo}", async (HttpContext context, [FromRoute] string alias, [FromRoute] string archivo, [FromServices] ICatalogosWebService svc) =>
        {
            // A null path means no cover exists for this alias and file name.
            var ruta = await svc.ObtenerPortadaAsync(alias, archivo);
            if (ruta is null)
            {
                // The 404 is marked as not cacheable so that a cover created later is not hidden
                // by a cached miss.
                SinCache(context);
                return Results.NotFound();
            }
            // A cover that is found may be cached by browsers and proxies for one year (31536000
            // seconds) without revalidation.
            context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
            return Results.File(ruta, "image/jpeg");
        })
        .AllowAnonymous();

        /// <summary>Descarga el PDF de un catálogo como adjunto (público para web externa), con soporte de rangos.</summary>
        app.MapGet("/catalogos-web/descargar/{alias}/{archivo}", (HttpContext context, [FromRoute] string alias, [FromRoute] string archivo, [FromServices] ICatalogosWebService svc) =>
        {
            // Unlike the cover route, this one is synchronous and always sends no-cache headers,
            // even on success.
            SinCache(context);
            var ruta = svc.ObtenerRutaPdfPublico(alias, archivo);
            // Passing a download name makes the response an attachment named after the file on
            // disk, and range processing lets clients resume a download or fetch parts of the PDF.
            return ruta is null ? Results.NotFound() : Results.File(ruta, "application/pdf", Path.GetFileName(ruta), enableRangeProcessing: true);
        })
        .AllowAnonymous();

        /// <summary>Elimina un catálogo por nombre de archivo (solo Interno). El nombre va percent-encodeado; lo decodificamos server-side.</summary>
        app.MapDelete("/catalogos-web/{archivo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext context, [FromRoute] string archivo, [FromServices] ICatalogosWebService svc) =>
        {
            SinCache(context);
            // The route value is unescaped once more before the lookup, so for example a segment
            // sent as a%2520b reaches the handler as a%20b and is deleted as "a b".
            var res = await svc.EliminarAsync(System.Uri.UnescapeDataString(archivo));
            return res.Success
                ? Results.Ok(res)
                : Results.Json(res, statusCode: res.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });
    }
}
