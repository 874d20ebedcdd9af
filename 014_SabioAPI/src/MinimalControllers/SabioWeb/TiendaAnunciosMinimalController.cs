/*
 * Registers the tienda-anuncios HTTP endpoints. Each one checks the Bearer token, resolves
 * ITiendaAnunciosService from dependency injection and returns the service result as JSON. Queries
 * and detail reads are open to the Interno, Cliente and Vendedor roles, while saving, deleting and
 * listing categories need the Interno role.
 */
using SabioAPI.Interfaces;
using QuataTia.DTOs.TiendaAnuncios;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace SabioAPI.MinimalControllers.SabioWeb;

public static class TiendaAnunciosMinimalController
{
    public static void Map(WebApplication app)
    {
        // Filters arrive in a POST body rather than the query string, and whatever ListarAsync
        // returns is sent with status 200, even an empty result.
        app.MapPost("tienda-anuncios/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async ([FromBody] TiendaAnunciosFiltrosDTO filtros, ITiendaAnunciosService svc) =>
        {
            var result = await svc.ListarAsync(filtros);
            return Results.Ok(result);
        });

        // The int constraint stops this route from matching tienda-anuncios/categorias, so both
        // GET routes can exist side by side. A null detail becomes a 404.
        app.MapGet("tienda-anuncios/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        async ([FromRoute] int numero, ITiendaAnunciosService svc) =>
        {
            var result = await svc.ObtenerDetalleAsync(numero);
            return result is null ? Results.NotFound() : Results.Ok(result);
        });

        app.MapPost("tienda-anuncios/grabar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async ([FromBody] TiendaAnunciosGrabarRequestDTO request, ITiendaAnunciosService svc) =>
        {
            var result = await svc.GrabarAsync(request);
            return Results.Ok(result);
        });

        app.MapDelete("tienda-anuncios/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async ([FromRoute] int numero, ITiendaAnunciosService svc) =>
        {
            var result = await svc.EliminarAsync(numero);
            return Results.Ok(result);
        });

        app.MapGet("tienda-anuncios/categorias", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (ITiendaAnunciosService svc) =>
        {
            var result = await svc.ListarCategoriasAsync();
            return Results.Ok(result);
        });
    }
}
