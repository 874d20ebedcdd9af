/*
 * Registers one endpoint that reads a parameter version and two that write: one applies a new
 * parameter version and one saves the module's catalogs. Each handler first awaits a permission
 * check. Because of the `??` operator, a non-null check result is returned as the response and the
 * service is never called. Only a null result lets the service run, and its result is then wrapped
 * by FaenasComunesMinimalController.Responder.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Parametros;

namespace SabioAPI.MinimalControllers.Faenas;

/// <summary>
/// Endpoints del módulo de planificación de faenas: las versiones de los parámetros y los catálogos del
/// módulo.
/// </summary>
public static class FaenasParametrosMinimalController
{
    /// <summary>
    /// Adds the routes to the built WebApplication at startup; the class has no fields, so calling
    /// it only registers handlers.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // `version` is a non-nullable int bound from the query string, so minimal API binding
        // answers 400 without running the handler when it is missing or not numeric. This read
        // passes no use-case code to the permission check.
        app.MapGet("/faenas/parametros", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasParametrosService service, int version) =>
            await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig)
            ?? FaenasComunesMinimalController.Responder(await service.ObtenerAsync(version)));

        // Both writes pass an explicit use-case code and description, FAEAPLPAR here, to
        // RequireDeclaredUsecasePermissionAsync. Responder is given FaenaAccionResponseDTO as its
        // explicit type argument.
        app.MapPost("/faenas/parametros", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasParametrosService service,
                   [FromBody] ParametroGuardarRequestDTO request) =>
            await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(httpContext, sistemaConfig, "FAEAPLPAR", "Faenas: aplicar una versión nueva de parámetros")
            ?? FaenasComunesMinimalController.Responder<FaenaAccionResponseDTO>(await service.GuardarParametrosAsync(request)));

        // Saving catalogs is gated by its own code, FAECATALO, separate from the one for applying
        // parameters, so a caller may hold one permission without the other.
        app.MapPost("/faenas/parametros/catalogos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasParametrosService service,
                   [FromBody] CatalogosGuardarRequestDTO request) =>
            await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(httpContext, sistemaConfig, "FAECATALO", "Faenas: editar los catálogos del módulo")
            ?? FaenasComunesMinimalController.Responder<FaenaAccionResponseDTO>(await service.GuardarCatalogosAsync(request)));
    }
}
