/*
 * Registers one POST endpoint that uploads a LecturaDTO from the request body, together with the
 * integer usertype from the route, through ILecturasService.SubirLecturasAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Lecturas;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public static class LecturasMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/lecturas/post/{usertype:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async Task<IResult>([FromRoute] int usertype, [FromBody] LecturaDTO dto, [FromServices] ILecturasService lecturasService) =>
            {
                var response = await lecturasService.SubirLecturasAsync(dto, usertype);
                // On success this answers 201 with a Location header of "/post" and the full
                // response as the body; on failure it answers 400 with only response.Error.
                return response.Success
                    ? Results.Created("/post", response)
                    : Results.BadRequest(response.Error);
            });
          
        }

    }
}
