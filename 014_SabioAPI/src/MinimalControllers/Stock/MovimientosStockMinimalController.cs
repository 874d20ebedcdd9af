/*
 * Maps the Interno-only endpoints for stock movements: reading a movement type's configuration,
 * its talonarios and its next number; fetching one movement by nroint; searching; and saving. Each
 * handler hands its route, query or body values to the same service and maps the outcome to a
 * status code. Success gives 200, and a failure gives 400 or 404 depending on the endpoint.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Stock.MovimientosStock;

namespace SabioAPI.MinimalControllers.Stock;

public class MovimientosStockMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/stock/movimientos/config/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, [FromServices] IMovimientosStockService service) =>
            {
                // An InvalidOperationException from the service becomes 404 with its message; any
                // other exception is not caught here.
                try
                {
                    var config = await service.ObtenerConfigAsync(codigo);
                    return Results.Ok(config);
                }
                catch (InvalidOperationException ex)
                {
                    return Results.NotFound(ex.Message);
                }
            });

        // letra comes from the query string and is optional; without it every letter is listed.
        app.MapGet("/stock/movimientos/talonarios/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, string? letra, [FromServices] IMovimientosStockService service) =>
            {
                var talonarios = await service.ObtenerTalonariosAsync(codigo, letra);
                return Results.Ok(talonarios);
            });

        // talonario is bound as a short, so a route segment that does not parse as one is rejected
        // with 400 before the handler runs.
        app.MapGet("/stock/movimientos/proximo-nro/{codigo}/{talonario}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, short talonario, [FromServices] IMovimientosStockService service) =>
            {
                var resp = await service.ObtenerProximoNroAsync(codigo, talonario);
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
            });

        // The int constraint keeps non-numeric segments off this route, so a GET to
        // /stock/movimientos/abc gets 404 from routing and never reaches the handler.
        app.MapGet("/stock/movimientos/{nroint:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int nroint, [FromServices] IMovimientosStockService service) =>
            {
                var resp = await service.ObtenerPorNrointAsync(nroint);
                // Any failure is reported as 404, whatever the cause; a movement that is not there comes back null.
                return resp is { Success: true } ? Results.Ok(resp) : Results.NotFound(resp);
            });

        app.MapPost("/stock/movimientos/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] MovStockConsultaFiltrosDTO filtros, [FromServices] IMovimientosStockService service) =>
            {
                filtros ??= new MovStockConsultaFiltrosDTO();
                // A failed search still returns the full response as JSON, with status 400.
                var resp = await service.ConsultarAsync(filtros);
                return resp.Success
                    ? Results.Ok(resp)
                    : Results.Json(resp, statusCode: 400);
            });

        app.MapPost("/stock/movimientos/grabar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] GrabarMovStockRequest request, [FromServices] IMovimientosStockService service) =>
            {
                // Failures return the full response with 400, so the client sees the service's
                // error details.
                var resp = await service.GrabarAsync(request);
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
            });
    }
}
