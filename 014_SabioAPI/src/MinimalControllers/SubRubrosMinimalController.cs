/*
 * Maps two GET routes for subrubros, with the services injected without an explicit FromServices
 * attribute. The list route needs only a valid Bearer token, while the single-item route also
 * requires one of the roles Interno, Cliente or Vendedor.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using Microsoft.AspNetCore.Authorization;

namespace SabioAPI.MinimalControllers
{
    public class SubRubrosMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("subrubros/get",
                [Authorize(AuthenticationSchemes = "Bearer")]
                async (ISubRubrosService subRubrosService) =>
                {
                    var response = await subRubrosService.ObtenerSubRubrosAsync();
                    // An empty list is reported as 404 rather than 200 with an empty array.
                    return response.Count > 0
                        ? Results.Ok(response)
                        : Results.NotFound();
                });

            app.MapGet("subrubros/get/{where}",
                [Authorize(AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async ([FromRoute] string where,
                       ISubRubrosService subRubrosService) =>
                {
                    // The where path segment goes to the service as is, and a null response
                    // becomes 404.
                    var response = await subRubrosService.ObtenerSubRubroAsync(where);
                    return response != null
                        ? Results.Ok(response)
                        : Results.NotFound();
                });
        }
    }
}
