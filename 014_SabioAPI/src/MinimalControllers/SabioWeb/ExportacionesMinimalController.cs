/*
 * Exposes three bearer-authenticated export endpoints for the Interno, Cliente and Vendedor roles,
 * each taking IExportacionesService from dependency injection and handing it the route values. The
 * two lookup endpoints return the service's object as 200 JSON, or 404 when it is null. The
 * combined export writes the response by hand instead: a JSON error body when generation fails or
 * produces nothing, otherwise the raw bytes as a file download.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using Microsoft.AspNetCore.Authorization;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    /// <summary>
    /// Minimal controller for Exportaciones endpoints
    /// </summary>
    public class ExportacionesMinimalController
    {
        /// <summary>
        /// Maps the exportaciones endpoints to the app
        /// </summary>
        /// <param name="app">The web application</param>
        public static void Map(WebApplication app)
        {
            app.MapPost("exportaciones/get/{nroExportacion}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] string nroExportacion, [FromServices] IExportacionesService exportacionesService) =>
            {
                var result = await exportacionesService.ObtenerExportacionPorNroAsync(nroExportacion);

                if (result is not null)
                    return Results.Ok(result);

                return Results.NotFound();
            });

            app.MapGet("exportaciones/combinada/exportacion/{exportacionId}/asiento/{asiento}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async (HttpContext http, [FromServices] IExportacionesService exportacionesService,
                    [FromRoute] int asiento = 0, [FromRoute] int exportacionId = 0) =>
            {
                // This handler returns no IResult, so every outcome is written to http.Response
                // directly and each error branch must return after writing.
                var result = await exportacionesService.GenerarExportacionCombinadaAsync(exportacionId, asiento);

                // A null result or Success false gives 400 with the service's ErrorMessage, or a
                // fixed message when there is no result or no message.
                if (result == null || !result.Success)
                {
                    http.Response.StatusCode = 400;
                    await http.Response.WriteAsJsonAsync(new
                    {
                        success = false,
                        message = result?.ErrorMessage ?? "Error al generar la exportación"
                    });
                    return;
                }

                // Checked only after success, so a successful result with null or zero-length
                // Content gives 404 instead of an empty download.
                if (result.Content == null || result.Content.Length == 0)
                {
                    http.Response.StatusCode = 404;
                    await http.Response.WriteAsJsonAsync(new
                    {
                        success = false,
                        message = "No se generó contenido para la exportación"
                    });
                    return;
                }

                // Headers are set before the body, since writing the body starts the response.
                http.Response.ContentType = result.ContentType;
                // filename keeps only printable ASCII, with each other character becoming '_', and
                // filename* carries the full name percent-encoded as UTF-8; e.g. Exportación.xlsx
                // gives filename="Exportaci_n.xlsx" and filename*=UTF-8''Exportaci%C3%B3n.xlsx.
                http.Response.Headers.ContentDisposition =
                $"attachment; filename=\"{System.Text.RegularExpressions.Regex.Replace(result.FileName, @"[^\x20-\x7E]", "_")}\"; filename*=UTF-8''{Uri.EscapeDataString(result.FileName)}";

                await http.Response.Body.WriteAsync(result.Content);
            });

            app.MapGet("exportaciones/exportacion/{nroExportacion}/detalle/{detExportacionId}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromServices] IExportacionesService exportacionesService,
                [FromRoute] int nroExportacion = 0, [FromRoute] int detExportacionId = 0) =>
            {
                // Both route values bind as int here, so a non-numeric segment is rejected during
                // parameter binding and never reaches the service.
                var result = await exportacionesService.ObtenerDetalleExportacionAsync(nroExportacion, detExportacionId); 

                if (result is not null)
                    return Results.Ok(result);

                return Results.NotFound();
            });
        }           
    }
}
