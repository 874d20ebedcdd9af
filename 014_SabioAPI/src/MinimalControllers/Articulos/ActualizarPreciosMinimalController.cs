/*
 * Exposes the price-update workflow as four endpoints under /articulos/actualizar-precios, all
 * requiring Bearer authentication with the Interno role. Lookups loads reference data. Consultar
 * fetches rows using filters and a calculation config. Recalcular recomputes a single row through
 * a synchronous service call, and grabar persists the edited prices. Unlike the article endpoints,
 * a failure returns only response.Error with status 400 rather than the whole response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos.ActualizarPrecios;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.Articulos;

public static class ActualizarPreciosMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/articulos/actualizar-precios/lookups", async ([FromServices] IActualizarPreciosService service) =>
        {
            var response = await service.ObtenerLookupsAsync();
            // Returns 200 even when the response reports failure, so callers must check Success
            // themselves.
            return Results.Ok(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/articulos/actualizar-precios/consultar",
            async ([FromBody] ActualizarPreciosConsultaRequestDTO body, [FromServices] IActualizarPreciosService service) =>
            {
                body ??= new ActualizarPreciosConsultaRequestDTO();
                var response = await service.ConsultarAsync(
                    body.Filtros ?? new ActualizarPreciosFiltrosDTO(),
                    body.Config ?? new ActualizarPreciosConfigDTO());
                // Only the Error part of the response goes back on 400, so clients reading this
                // endpoint get a different failure shape than on the article endpoints.
                return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
            }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/articulos/actualizar-precios/recalcular",
            async ([FromBody] RecalcularPrecioRequestDTO request, [FromServices] IActualizarPreciosService service) =>
            {
                // RecalcularFila is not awaited; the row is recomputed in a single synchronous
                // call, and a null request becomes an empty DTO.
                var response = service.RecalcularFila(request ?? new RecalcularPrecioRequestDTO());
                return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
            }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/articulos/actualizar-precios/grabar",
            async ([FromBody] GrabarPreciosRequestDTO request, [FromServices] IActualizarPreciosService service) =>
            {
                var response = await service.GrabarAsync(request ?? new GrabarPreciosRequestDTO());
                return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
            }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });
    }
}

public class ActualizarPreciosConsultaRequestDTO
{
    public ActualizarPreciosFiltrosDTO? Filtros { get; set; }
    public ActualizarPreciosConfigDTO? Config { get; set; }
}
