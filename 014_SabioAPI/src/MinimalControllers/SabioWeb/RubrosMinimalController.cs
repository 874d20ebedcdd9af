/*
 * Exposes rubros through two GET routes that resolve IRubrosService from the request's services.
 * The list route needs only a valid bearer token, while the lookup route also requires role
 * Interno, Cliente or Vendedor.
 */
using Microsoft.AspNetCore.Mvc;
using Comunes.Models.Stock;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    public class RubrosMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("rubros/get",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer")]
                async (IRubrosService rubrosService) =>
            {
                var rubros = await rubrosService.ObtenerRubrosAsync();
                // An empty list is reported as 404 instead of a 200 with an empty array.
                return rubros.Count != 0 ? Results.Ok(rubros) : Results.NotFound();
            });
            app.MapGet("rubros/get/{where}",
                [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async ([FromRoute] string where, IRubrosService rubrosService) =>
            {
                var rubro = await rubrosService.ObtenerRubroAsync(where);
                return rubro != null ? Results.Ok(rubro) : Results.NotFound();
            });
        }
    }
}
