/*
 * Exposes card-settlement HTTP endpoints (card brands, pending and settled coupons, card queries,
 * coupon movements, coupon edits and movement deletion) as minimal API routes. Each handler
 * receives ITarjetasLiquidacionOrchestratorService from dependency injection, rejects some invalid
 * ids or filters with 400, and otherwise hands the work to the service and wraps its result. The
 * read routes accept the Interno, Cliente or Vendedor roles under Bearer authentication, while the
 * two write routes accept only Interno.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    public static class TarjetasMinimalController
    {
        /// <summary>
        /// Registers every route on the app, so it must run during startup, before the app begins
        /// serving requests.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet("/tarjetas/marcas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async ([FromServices] ITarjetasLiquidacionOrchestratorService service) =>
            {
                var response = await service.ObtenerMarcasTarjetaAsync();
                return Results.Ok(response);
            });

            app.MapGet("/tarjetas/cupones-pendientes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
                [AsParameters] CuponesLiquidacionFiltrosDTO filtros,
                [FromServices] ITarjetasLiquidacionOrchestratorService service) =>
            {
                // The filters are bound from the query string through AsParameters; a missing,
                // zero or negative TurnoCaja returns 400 before the service is called.
                if (filtros.TurnoCaja <= 0)
                {
                    return Results.BadRequest("Turno de caja requerido.");
                }

                var response = await service.ObtenerCuponesPendientesAsync(filtros);
                return Results.Ok(response);
            });

            // The :int constraint sends non-integer segments to 404 without entering the handler,
            // so the check below only has to reject 0 and negative values.
            app.MapGet("/tarjetas/cupones-liquidados/{asiento:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
                int asiento,
                [FromServices] ITarjetasLiquidacionOrchestratorService service) =>
            {
                if (asiento <= 0)
                {
                    return Results.BadRequest("Asiento inválido.");
                }

                var response = await service.ObtenerCuponesLiquidadosAsync(asiento);
                return Results.Ok(response);
            });

            app.MapPost("/tarjetas/consulta", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
                [FromBody] ConsultaTarjetasFiltrosDTO filtros,
                [FromServices] ITarjetasLiquidacionOrchestratorService service) =>
            {
                var response = await service.ConsultarTarjetasAsync(filtros);
                // On success the whole response object is returned with 200; on failure only its
                // Error text is sent with 400.
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            });

            app.MapGet("/tarjetas/movimientos/{numint:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
                int numint,
                [FromServices] ITarjetasLiquidacionOrchestratorService service) =>
            {
                if (numint <= 0)
                {
                    return Results.BadRequest("Cupón inválido.");
                }

                var response = await service.ObtenerMovimientosCuponAsync(numint);
                return Results.Ok(response);
            });

            // Changes coupon data, so it is limited to the Interno role.
            app.MapPost("/tarjetas/cupon/modificar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] CuponModificarRequestDTO request,
                [FromServices] ITarjetasLiquidacionOrchestratorService service) =>
            {
                var response = await service.ModificarCuponAsync(request);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            });

            app.MapDelete("/tarjetas/movimiento/{numint:int}/{asient:int}/{reglon:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                int numint,
                int asient,
                int reglon,
                [FromServices] ITarjetasLiquidacionOrchestratorService service) =>
            {
                // reglon is accepted as an int and narrowed to short here; in an unchecked context
                // a value such as 40000 wraps to -25536.
                var response = await service.EliminarMovimientoCuponAsync(numint, asient, (short)reglon);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            });
        }
    }
}
