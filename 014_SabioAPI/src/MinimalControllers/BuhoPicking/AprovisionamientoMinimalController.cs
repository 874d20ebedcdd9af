/*
 * Registers a POST endpoint that passes the JSON request body to the injected provisioning service
 * and turns its result into an HTTP response; Map must be called on the app at startup for the
 * route to exist.
 */
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.AprovisionamientoStock;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public class AprovisionamientoMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapPost(
                "/aprovisionamiento/post",

                   [Microsoft.AspNetCore.Authorization.Authorize(
                        AuthenticationSchemes = "Bearer",
                        Roles = "Interno,Cliente,Vendedor")]
                async (
                    [FromServices] IAprovisionamientoService _aprovisionamientoService,
                    [FromBody] EnviarAprovisionamientoRequestDTO dto) =>

                {
                    var response = await _aprovisionamientoService.AprovisionarAsync(dto);

                    // Success returns the whole response object with 200, while failure returns
                    // only its Error with 400.
                    return response.Success ? Results.Ok(response)
                                           : Results.BadRequest(response.Error);

                });

            
        }


    }
}
