/*
 * Maps one Interno-only GET endpoint that lists lots. It binds the filters from the query string
 * and attaches OpenAPI metadata for the endpoint's name, tag, description and response types.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs.Stock.Lotes;
using SabioAPI.Interfaces;

namespace SabioAPI.MinimalControllers.Stock;

public static class StockLotesMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/stock/lotes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([AsParameters] StockLotesFiltrosDTO filtros, [FromServices] IMovimientosSerialLoteService service) =>
            {
                var resp = await service.ListarLotesAsync(filtros ?? new StockLotesFiltrosDTO());
                // A failure reuses the status code carried in Error and falls back to 400 when
                // that gives null; for instance, an Error with StatusCode 404 yields 404.
                return resp.Success
                    ? Results.Ok(resp)
                    : Results.Json(resp, statusCode: resp.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
            })
        .WithName("Stock_Lotes")
        .WithTags("Stock")
        .WithDescription("Lotes (ESLOTE) con STKLOTE = suma CanLote de movimientos contables y no contables. Sin COUNT.")
        .Produces<StockLotesResponseDTO>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status400BadRequest)
        .Produces(StatusCodes.Status401Unauthorized);
    }
}
