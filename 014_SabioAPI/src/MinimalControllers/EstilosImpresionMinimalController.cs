/*
 * Registers the print-style HTTP endpoints under /estilos-impresion, each requiring the JWT scheme
 * and the Interno role and each handing its work to an IEstilosImpresionService resolved per
 * request. The handlers keep no state: they only turn the service result into an HTTP result.
 * Writes return a response with Success and an optional Error, and reads signal absence through
 * null, false or an empty PDF, which become 404.
 */
using Comunes.Constants;
using Comunes.Interfaces;
using QuataTia.DTOs.EstilosImpresion;
using QuataTia.DTOs.DTOModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Services.Domain;
using System.IO;
using System.Net;

namespace SabioAPI.MinimalControllers;

/// <summary>
/// Endpoints ABM de estilos de impresión:
/// listado, detalle, lookups, grabar, modificar, eliminar, copiar, editor XML, preview PDF e importar
/// modelo. Los errores se mapean a status HTTP (el del error o 400).
/// </summary>
public static class EstilosImpresionMinimalController
{
    /// <summary>
    /// The routes exist only once Map has run against the application; no handler runs until a
    /// request matches.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Both query parameters are optional and reach the service as null when absent.
        app.MapGet("/estilos-impresion", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (short? desde, string? filtro, [FromServices] IEstilosImpresionService svc) =>
            Results.Ok(await svc.ListarAsync(desde, filtro)));

        // The literal "lookups" segment cannot be taken for a style number, because the int
        // constraint on the detail route rejects it.
        app.MapGet("/estilos-impresion/lookups", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async ([FromServices] IEstilosImpresionService svc) =>
            Results.Ok(await svc.ObtenerLookupsAsync()));

        // The route accepts any int, but binding to short fails for values such as 40000, which
        // minimal APIs answer with 400 rather than 404.
        app.MapGet("/estilos-impresion/{numero:int}", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (short numero, [FromServices] IEstilosImpresionService svc) =>
        {
            var detalle = await svc.ObtenerAsync(numero);
            return detalle != null ? Results.Ok(detalle) : Results.NotFound();
        });

        app.MapPost("/estilos-impresion", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async ([FromBody] EstiloImpresionGrabarRequestDTO body, [FromServices] IEstilosImpresionService svc) =>
        {
            var resp = await svc.GrabarAsync(body);
            // On failure the same body goes back as JSON: an Error with StatusCode 409 gives 409,
            // and a null Error gives 400.
            return resp.Success ? Results.Ok(resp) : Results.Json(resp, statusCode: resp.Error?.StatusCode ?? 400);
        });

        app.MapPut("/estilos-impresion/{numero:int}", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (short numero, [FromBody] EstiloImpresionGrabarRequestDTO body, [FromServices] IEstilosImpresionService svc) =>
        {
            // La URL manda: el número del estilo se toma de la ruta.
            body.Estilo.Numero = numero;
            // For example, PUT /estilos-impresion/7 with Numero 9 in the JSON modifies style 7.
            var resp = await svc.ModificarAsync(body);
            return resp.Success ? Results.Ok(resp) : Results.Json(resp, statusCode: resp.Error?.StatusCode ?? 400);
        });

        app.MapDelete("/estilos-impresion/{numero:int}", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (short numero, [FromServices] IEstilosImpresionService svc) =>
        {
            // Failure status codes follow the same rule as in the create endpoint.
            var resp = await svc.EliminarAsync(numero);
            return resp.Success ? Results.Ok(resp) : Results.Json(resp, statusCode: resp.Error?.StatusCode ?? 400);
        });

        app.MapPost("/estilos-impresion/copiar", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async ([FromBody] EstiloImpresionCopiarRequestDTO body, [FromServices] IEstilosImpresionService svc) =>
        {
            var resp = await svc.CopiarAsync(body);
            return resp.Success ? Results.Ok(resp) : Results.Json(resp, statusCode: resp.Error?.StatusCode ?? 400);
        });

        // El rptxml es texto crudo (XML), no JSON: se lee del body directamente como string,
        // más chico y barato que via un DTO.
        app.MapPut("/estilos-impresion/{numero:int}/rptxml", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (short numero, HttpRequest http, [FromServices] IEstilosImpresionService svc) =>
        {
            // StreamReader reads as UTF-8 by default, and disposing it also disposes the request
            // body stream; an empty body arrives as an empty string.
            using var reader = new StreamReader(http.Body);
            var rptxml = await reader.ReadToEndAsync();
            // A false result becomes a 404 with no body.
            var ok = await svc.ActualizarRptxmlAsync(numero, rptxml);
            return ok ? Results.Ok() : Results.NotFound();
        });

        app.MapPost("/estilos-impresion/{numero:int}/preview-pdf", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (short numero, [FromBody] EstiloImpresionPreviewFiltroDTO filtro, [FromServices] IEstilosImpresionService svc) =>
        {
            var pdf = await svc.PreviewPdfAsync(numero, filtro);
            // A zero-length array counts as not found; any other array is sent as application/pdf
            // without a download file name.
            return pdf.Length > 0 ? Results.File(pdf, "application/pdf") : Results.NotFound();
        });

        app.MapPost("/estilos-impresion/{numero:int}/importar-modelo", [Authorize(AuthenticationSchemes = JwtAuthenticationDefaults.Scheme, Roles = IRoles.Interno)] async (short numero, [FromServices] IEstilosImpresionService svc) =>
        {
            // Import takes only the route number; no request body is read.
            var resp = await svc.ImportarModeloAsync(numero);
            return resp.Success ? Results.Ok(resp) : Results.Json(resp, statusCode: resp.Error?.StatusCode ?? 400);
        });
    }
}
