/*
 * Maps the order (pedido) endpoints: reading headers and line details, fetching serials, checking
 * an order, changing the state of a line or a header, and cancelling taken lines. Each handler
 * passes straight through to one IPedidosService method, with the service taken from dependency
 * injection. All of them share one response rule: 200 with the whole result on Success, 400 with
 * only result.Error otherwise. All require a Bearer token in role Interno, Cliente or Vendedor.
 * Map must run during startup for any of these routes to exist.
 */
using SabioAPI.Interfaces;
using QuataTia.DTOs.Pedidos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SabioAPI.MinimalControllers.BuhoPicking
{
    public class PedidosMinimalController
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/pedido/cabeceras", GetCabecerasPedidosAsync);
            app.MapGet("/pedido/detalle/{pedido:int}", GetDetallePedidoAsync);
            // This route is registered as POST, but the handler reads only pedido from the route
            // and binds no body.
            app.MapPost("/pedido/{pedido:int}/seriales", GetSerialesPickingPedido);
            app.MapPost("/pedido/{pedido:int}/check", CehcearPedidoAsync);
            // Here the int segment is a state value, not an order number; the line being changed
            // arrives in the body as a DetallePedidoDTO.
            app.MapPost("/pedido/cambioestado/linea/{specialState:int}", CambiarEstadoLineaPedidoAsync);
            app.MapPost("/pedido/cambioestado/cabecera/{pedido:int}", CambiarEstadoCamberaPedidoAsync);
            // The lines to cancel arrive as a JSON array of DetallePedidoDTO in the body; the
            // route carries no order id.
            app.MapPost("/pedido/cancelar/lineas", CancelarLineasAsync);
        }

        /// <summary>
        /// These private static handlers are still reachable because Map, inside the class, passes
        /// them as delegates.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        static async Task<IResult> GetCabecerasPedidosAsync(IPedidosService _pedidosService)
        {
            var result = await _pedidosService.ObtenerCabeceraPedidosAsync();
            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        static async Task<IResult> GetDetallePedidoAsync([FromRoute] int pedido, IPedidosService _pedidosService)
        {
            var result = await _pedidosService.ObtenerDetallePedidoAsync(pedido);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        static async Task<IResult> GetSerialesPickingPedido([FromRoute] int pedido, IPedidosService _pedidosService)
        {
            var result = await _pedidosService.ObtenerSeriales(pedido);
            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        static async Task<IResult> CehcearPedidoAsync([FromRoute] int pedido, IPedidosService _pedidosService)
        {
            var result = await _pedidosService.CheckearPedidoAsync(pedido);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        static async Task<IResult> CambiarEstadoLineaPedidoAsync([FromRoute] int specialState, [FromBody] DetallePedidoDTO lineaPreparada, IPedidosService _pedidosService)
        {
            // The service receives the line from the body first, then the state from the route.
            var result = await _pedidosService.CambiarEstadoLinea(lineaPreparada, specialState);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        static async Task<IResult> CambiarEstadoCamberaPedidoAsync([FromRoute] int pedido, IPedidosService _pedidosService)
        {
            var result = await _pedidosService.CambioEstadoCabecera(pedido);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }

        [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
        static async Task<IResult> CancelarLineasAsync([FromBody] List<DetallePedidoDTO> lineasCanceladas, IPedidosService _pedidosService)
        {
            // An empty array still reaches the service; this handler does no validation of its
            // own.
            var result = await _pedidosService.CancelarLineasTomadas(lineasCanceladas);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result.Error);
        }
    }
}
