/*
 * Returns the stock of articles at a storage position, given as a free-text route segment, unless
 * stock visibility is turned off. IVisibilidadStockService.OcultoAsync is checked first. When it
 * reports true, the request ends with Forbid and IStockArticulosService is never called.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.StockArticulos;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public class StockArticulosMinimalController
    {
        public static void Map(WebApplication app)
        {
            // posicion has no type constraint, so any single path segment matches and is passed on
            // as a string.
            app.MapGet("/stockxposicion/get/{posicion}", GetPosByCode);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        internal static async Task<IResult> GetPosByCode(
             [FromRoute] string posicion,
             [FromServices] IStockArticulosService stockArticulosService,
             [FromServices] IVisibilidadStockService visibilidadStock)
        {
            var ocultar = await visibilidadStock.OcultoAsync();
            if (ocultar)
            {
                // Results.Forbid asks the authentication handler to send a forbidden response,
                // normally 403, even to a caller who passed the role check.
                return Results.Forbid();
            }
            
            var result = await stockArticulosService.ConsultarArticulosXPosicionAsync(posicion);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }
    }
}
