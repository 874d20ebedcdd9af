/*
 * Maps one GET endpoint, open to three roles, that returns the states list from IEstadosService.
 */
using SabioAPI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Authorization;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class EstadosMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("estados/get", [Authorize(Roles = "Interno,Cliente,Vendedor", AuthenticationSchemes = "Bearer")] async (
            IEstadosService estadosService)
        =>
        {
            var response = await estadosService.ObtenerEstadosAsync();
            // An empty list yields 404 with no body instead of 200 with an empty array.
            return response.Count > 0 ? Results.Ok(response) : Results.NotFound();
        });
    }
}
