/*
 * Serves the product master list in two forms through the same ObtenerMaestroProductosAsync call.
 * The first route passes false and no page; the second passes true and the page number from the
 * route. Both require a Bearer token in role Interno, Cliente or Vendedor. Both map Success to 200
 * with the result and failure to 400 with the error.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.MaestroProductos;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public class MaestroProductosMinimalController
    {
        public static void Map(WebApplication app)
        {

            app.MapGet("/maestroproductos/get", GetAllMaestroProductos);
            // The int constraint sends a non-numeric page segment to 404 instead of this handler.
            app.MapGet("/maestroproductos/get/page/{page:int}", GetMaestroProductos);

        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        internal static async Task<IResult> GetAllMaestroProductos(IMaestroProductosService productMasterService)
        {
            var result = await productMasterService.ObtenerMaestroProductosAsync(false);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        internal static async Task<IResult> GetMaestroProductos(IMaestroProductosService productMasterService, [FromRoute]int page=1)
        {
            var result = await productMasterService.ObtenerMaestroProductosAsync(true,page);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }
    }
}
