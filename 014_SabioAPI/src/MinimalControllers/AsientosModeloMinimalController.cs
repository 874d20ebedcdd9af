/*
 * Registers the model journal-entry HTTP routes, each a thin adapter that binds route, query or
 * body values, calls one IAsientosModeloService method and maps its result to an HTTP response.
 * Every route requires the Bearer scheme and the Interno role. Results that carry a Success flag
 * go out as 200 when it is true, and otherwise as JSON with the service's own error status,
 * falling back to 400 when none is given. The two lookup routes return their data as 200 without
 * checking any flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc; // [FromBody] / [FromServices]
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Services.Domain;

namespace SabioAPI.MinimalControllers;

/// <summary>
/// Minimal API de Asientos Modelo: listado, detalle, grabación, modificación,
/// eliminación y lookups. Solo usuarios internos.
/// </summary>
public static class AsientosModeloMinimalController
{
    public static void Map(WebApplication app)
    {
        // These constants are shared by every Authorize attribute below, so changing the scheme or
        // the role here changes it for all routes at once.
        const string Authz = "Bearer";
        const string Roles = "Interno";

        app.MapGet("/contabilidad/asientosmodelo/listar", [Authorize(AuthenticationSchemes = Authz, Roles = Roles)]
        async ([FromQuery(Name = "filtro")] string? filtro,
               [FromQuery(Name = "pagina")] int? pagina,
               [FromQuery(Name = "registrosPorPagina")] int? registrosPorPagina,
               [FromServices] IAsientosModeloService service) =>
        {
            // A missing pagina becomes 1 and a missing registrosPorPagina becomes 0, so a bare
            // request still reaches the service with concrete values; what 0 rows per page means
            // is decided by ListarAsync.
            var result = await service.ListarAsync(filtro, pagina ?? 1, registrosPorPagina ?? 0);
            // The body is the same result object in both branches; only the status differs, e.g.
            // Error.StatusCode 404 gives 404, while a null Error or a null StatusCode gives 400.
            return result.Success
                ? Results.Ok(result)
                : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });

        // The int route constraint means a non-numeric segment such as "abc" never matches this
        // route, so the handler only ever sees integers.
        app.MapGet("/contabilidad/asientosmodelo/{numero:int}/detalle", [Authorize(AuthenticationSchemes = Authz, Roles = Roles)]
        async ([FromRoute] int numero, [FromServices] IAsientosModeloService service) =>
        {
            var result = await service.ObtenerDetalleAsync(numero);
            // A model that is not there (or unreadable) comes back null.
            if (result == null) return Results.NotFound();
            return result.Success
                ? Results.Ok(result)
                : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });

        // Grabar is a POST and Modificar is a PUT, but both bind the same
        // AsientoModeloGrabarRequestDTO; which operation runs depends only on the route called.
        app.MapPost("/contabilidad/asientosmodelo/grabar", [Authorize(AuthenticationSchemes = Authz, Roles = Roles)]
        async ([FromBody] AsientoModeloGrabarRequestDTO request,
               [FromServices] IAsientosModeloService service) =>
        {
            var result = await service.GrabarAsync(request);
            return result.Success
                ? Results.Ok(result)
                : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });

        app.MapPut("/contabilidad/asientosmodelo/modificar", [Authorize(AuthenticationSchemes = Authz, Roles = Roles)]
        async ([FromBody] AsientoModeloGrabarRequestDTO request,
               [FromServices] IAsientosModeloService service) =>
        {
            var result = await service.ModificarAsync(request);
            return result.Success
                ? Results.Ok(result)
                : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });

        // Deletion uses the same int-constrained number as the detail route and reports failures
        // through the same status mapping.
        app.MapDelete("/contabilidad/asientosmodelo/{numero:int}", [Authorize(AuthenticationSchemes = Authz, Roles = Roles)]
        async ([FromRoute] int numero, [FromServices] IAsientosModeloService service) =>
        {
            var result = await service.EliminarAsync(numero);
            return result.Success
                ? Results.Ok(result)
                : Results.Json(result, statusCode: result.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });

        app.MapGet("/contabilidad/asientosmodelo/lookups", [Authorize(AuthenticationSchemes = Authz, Roles = Roles)]
        async ([FromServices] IAsientosModeloService service) =>
        {
            // This result is returned as-is with 200, so any failure inside it is reported only in
            // its content.
            var lookups = await service.ObtenerLookupsAsync();
            return Results.Ok(lookups);
        });

        app.MapGet("/contabilidad/asientosmodelo/lookups/cuentas", [Authorize(AuthenticationSchemes = Authz, Roles = Roles)]
        async ([FromQuery(Name = "filtro")] string? filtro,
               [FromServices] IAsientosModeloService service) =>
        {
            // A null or missing filtro is passed straight through; how it narrows the list of
            // accounts is up to BuscarCuentasImputablesAsync.
            var lista = await service.BuscarCuentasImputablesAsync(filtro);
            return Results.Ok(lista);
        });
    }
}
