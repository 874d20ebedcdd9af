/*
 * Exposes bank book operations over HTTP as seven endpoints under /tesoreria/librobanco, each
 * requiring a Bearer token whose user holds the Interno role. Every handler gets its service from
 * dependency injection, awaits one call and maps the result the same way: 200 with the whole
 * response when Success is true, otherwise 400 carrying only Error. Six routes use
 * ILibroBancoService; the print route uses IImpresionTesoreriaService instead.
 */
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Tesoreria;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SabioAPI.MinimalControllers;

public static class LibroBancoMinimalController
{
    /// <summary>
    /// Only registers routes on the given app and returns nothing; the endpoints exist only after
    /// this has run.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/tesoreria/librobanco/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromServices] ILibroBancoService service) =>
        {
            var response = await service.ObtenerLookupsAsync();
            // On failure the client receives just the Error value as the 400 body, not the full
            // response object.
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        app.MapGet("/tesoreria/librobanco/permisos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromServices] ILibroBancoService service) =>
        {
            var response = await service.ObtenerPermisosAsync();
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // The filters come from the JSON request body, bound to LibroBancoFiltrosDTO.
        app.MapPost("/tesoreria/librobanco/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] LibroBancoFiltrosDTO filtros, [FromServices] ILibroBancoService service) =>
        {
            var response = await service.ConsultarAsync(filtros);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        app.MapPost("/tesoreria/librobanco/agregar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] LibroBancoAgregarRequestDTO request, [FromServices] ILibroBancoService service) =>
        {
            var response = await service.AgregarMovimientoAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        app.MapPost("/tesoreria/librobanco/eliminar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] LibroBancoEliminarRequestDTO request, [FromServices] ILibroBancoService service) =>
        {
            var response = await service.EliminarMovimientoAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // Takes the same filter DTO as consultar plus an optional formato query value; when it is
        // absent, "pdf" is passed, so /imprimir and /imprimir?formato=pdf behave alike.
        app.MapPost("/tesoreria/librobanco/imprimir", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] LibroBancoFiltrosDTO filtros, [FromQuery] string? formato, [FromServices] IImpresionTesoreriaService service) =>
        {
            var response = await service.ImprimirLibroBancoAsync(filtros, formato ?? "pdf");
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // The int constraint means a segment such as /asiento/abc does not match this route, so
        // the handler never runs for it.
        app.MapGet("/tesoreria/librobanco/asiento/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (int numero, [FromServices] ILibroBancoService service) =>
        {
            var response = await service.ObtenerAsientoAsync(numero);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });
    }
}
