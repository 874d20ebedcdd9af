/*
 * Exposes GET filtros-articulos/get to Bearer-authenticated users in the Interno, Cliente or
 * Vendedor roles, and returns the article filters from IFiltrosArticulosService.
 */
using Microsoft.AspNetCore.Authorization;
using SabioAPI;
using SabioAPI.Interfaces;

namespace SabioAPI.MinimalControllers.ABMArticulosWeb
{
    public static class FiltrosArticulosMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("filtros-articulos/get", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (IFiltrosArticulosService filtrosArticulosService) =>
            {
                // The service result is sent unchanged as the body of a 200 response.
                var response = await filtrosArticulosService.ObtenerFiltrosArticulosAsync();

                return Results.Ok(response);
            });
        }
    }
}
