/*
 * Maps two Interno-only endpoints for querying stock movements. A GET returns the lookup lists for
 * the filters, and a POST runs the query through the movement query service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Stock.ConsultaMovStock;

namespace SabioAPI.MinimalControllers.Stock;

public class ConsultaMovStockMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/stock/consulta-mov-stock/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IFiltrosArticulosService filtrosService) =>
            {
                var lookups = await filtrosService.ObtenerLookupsConsultaMovStockAsync();
                return Results.Ok(lookups);
            });

        app.MapPost("/stock/consulta-mov-stock/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ConsultaMovStockFiltrosDTO filtros, [FromServices] IMovimientosStockConsultaService consultaService) =>
            {
                // A null body becomes an empty filter object, so the service always receives an
                // instance.
                filtros ??= new ConsultaMovStockFiltrosDTO();
                var resp = await consultaService.ConsultarAsync(filtros);
                // Failures still send the full response object as JSON, with status 400.
                return resp.Success
                    ? Results.Ok(resp)
                    : Results.Json(resp, statusCode: 400);
            });
    }
}
