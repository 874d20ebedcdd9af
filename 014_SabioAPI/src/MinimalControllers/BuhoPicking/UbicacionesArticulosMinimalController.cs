/*
 * Maps a single GET endpoint that returns article locations to a Bearer-authenticated caller in
 * the Interno, Cliente or Vendedor role. It answers 200 with the whole response on success, or 400
 * with only its Error.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Authorization;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.UbicacionesArticulos;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public static class UbicacionesArticulosMinimalController
    {
        public static void Map(WebApplication app)
        {
            // The comma-separated Roles list admits a caller who holds any one of the three roles.
            // Authorization is set by an attribute on the lambda rather than by
            // RequireAuthorization.
            app.MapGet("/ubicacionesart/get", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async ([Microsoft.AspNetCore.Mvc.FromServices] IUbicacionesArticulosService _ubicacionesArticulosService) => {
                var response = await _ubicacionesArticulosService.ObtenerUbicacionesArticulosAsync();
                return response.Success ? Microsoft.AspNetCore.Http.Results.Ok(response) : Microsoft.AspNetCore.Http.Results.BadRequest(response.Error);
            });
        }
    }
}
