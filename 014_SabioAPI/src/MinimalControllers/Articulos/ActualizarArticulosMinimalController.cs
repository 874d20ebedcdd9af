/*
 * Exposes three HTTP endpoints for querying articles and applying bulk changes to them. Each
 * endpoint requires Bearer authentication with the Interno role and delegates to an
 * IActualizarArticulosService resolved from dependency injection. A GET returns lookup data, a
 * POST queries a page of articles by filters, and a POST applies a set of changes to the articles
 * those filters select. Null bodies and null nested objects are replaced with empty instances, so
 * the service never receives null. On failure the whole response object goes back with status 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos.ActualizarArticulos;

namespace SabioAPI.MinimalControllers.Articulos;

public static class ActualizarArticulosMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/articulos/actualizar-articulos/lookups", async ([FromServices] IActualizarArticulosService service) =>
        {
            var response = await service.ObtenerLookupsAsync();
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/articulos/actualizar-articulos/consultar",
            async ([FromBody] ActualizarArticulosConsultaRequestDTO body, [FromServices] IActualizarArticulosService service) =>
            {
                // If the body binds as null, a fresh request is used, so paging falls back to page
                // 1 with 50 rows and the filters are empty.
                body ??= new ActualizarArticulosConsultaRequestDTO();
                var response = await service.ConsultarAsync(
                    body.Filtros ?? new ActualizarArticulosFiltrosDTO(),
                    body.Pagina,
                    body.Tamano);
                // Returning the full response on 400 keeps the caller's error handling the same
                // shape as on success.
                return response.Success ? Results.Ok(response) : Results.BadRequest(response);
            }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/articulos/actualizar-articulos/aplicar",
            async ([FromBody] ActualizarArticulosAplicarRequestDTO body, [FromServices] IActualizarArticulosService service) =>
            {
                // With empty Filtros and empty Cambios, the scope and content of the update are
                // left for the service to judge.
                body ??= new ActualizarArticulosAplicarRequestDTO();
                var response = await service.AplicarAsync(
                    body.Filtros ?? new ActualizarArticulosFiltrosDTO(),
                    body.Cambios ?? new ActualizarArticulosCambiosDTO());
                return response.Success ? Results.Ok(response) : Results.BadRequest(response);
            }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });
    }
}

public class ActualizarArticulosConsultaRequestDTO
{
    public ActualizarArticulosFiltrosDTO? Filtros { get; set; }
    /// <summary>
    /// Defaults apply only when the JSON omits the field; an explicit 0 or a negative number is
    /// passed through unchanged.
    /// </summary>
    public int Pagina { get; set; } = 1;
    public int Tamano { get; set; } = 50;
}

public class ActualizarArticulosAplicarRequestDTO
{
    public ActualizarArticulosFiltrosDTO? Filtros { get; set; }
    public ActualizarArticulosCambiosDTO? Cambios { get; set; }
}
