/*
 * Registers four bearer-authenticated minimal-API endpoints for movement statistics. Each one
 * resolves IEstadisticasMovService per request and returns the service's response object as the
 * body. The top-articles query is also open to Cliente and Vendedor, so it narrows the data to the
 * caller's account before calling the service. Failures use the service error's status code when
 * one is present, or 400 otherwise; the options endpoint always answers 400 on failure.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Estadisticas.Mov;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.SabioWeb;

public class EstadisticasMovMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/estadisticas/mov/consultar", [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        async ( [FromBody] EstadisticasMovConsultaRequestDTO request,
                [FromServices] IEstadisticasMovService service) =>
        {
            var response = await service.ConsultarAsync(request);
            // A failed response keeps its own body, and its Error.StatusCode becomes the HTTP
            // status. When Error is null, the status falls back to 400.
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        })
        .WithName("EstadisticasMovConsultar")
        .WithTags("Estadísticas - Movimientos")
        .Produces<EstadisticasMovConsultaResponseDTO>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status400BadRequest)
        .Produces(StatusCodes.Status401Unauthorized);

        app.MapGet("/estadisticas/mov/opciones", [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        async ([FromServices] IEstadisticasMovService service) =>
        {
            var response = await service.ObtenerOpcionesAsync();
            // Unlike the other endpoints, any failure here is reported as 400 whatever the error
            // content is.
            return response.Success
                ? Results.Ok(response)
                : Results.BadRequest(response);
        })
        .WithName("EstadisticasMovOpciones")
        .WithTags("Estadísticas - Movimientos")
        .Produces<EstadisticasMovOpcionesDTO>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status400BadRequest)
        .Produces(StatusCodes.Status401Unauthorized);

        // Any of three roles may call this, so the client and seller filters are worked out from
        // the caller below instead of being taken from the query as given.
        app.MapGet("/estadisticas/top-articulos-vendidos", [Authorize(Roles = "Interno,Cliente,Vendedor", AuthenticationSchemes = "Bearer")]
        async (
            [FromQuery] int? top,
            [FromQuery] DateTime? fechaDesde,
            [FromQuery] DateTime? fechaHasta,
            [FromQuery] int? rubroId,
            [FromQuery] int? marcaId,
            [FromQuery] int? clienteId,
            [FromQuery] bool? restarNotasCredito,
            [FromQuery] string? compExcluidos,
            [FromServices] IEstadisticasMovService service,
            [FromServices] IAlcanceCuentaService alcanceCuentaService,
            HttpContext ctx) =>
        {
            // This stays null unless no client filter applies and the claims match, so this logic
            // never sets vendedorId and clienteId together.
            int? vendedorId = null;

            // When the account service reports an own account, it replaces any clienteId from the
            // query. A value of zero or below is rejected with 401 before anything is queried.
            var cuentaId = alcanceCuentaService.CuentaPropia();
            if (cuentaId.HasValue)
            {
                if (cuentaId.Value <= 0)
                    return Results.Unauthorized();
                clienteId = cuentaId.Value;
            }

            // Any client id reaching the service must pass the access check, whether it came from
            // the query or from the own account. A denial returns 400 with a message.
            if (clienteId.HasValue)
            {
                var puedeVer = await alcanceCuentaService.PuedeVerCuentaAsync(clienteId.Value);
                if (!puedeVer)
                    return Results.BadRequest(new MensajeRespuestaGenericoDTO<string>("No tenés acceso a esa cuenta."));
            }
            else if (ctx.User?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value == "2" &&
                int.TryParse(ctx.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out var vid))
            {
                // This is reached only when there is no client filter, the TipoUsuario claim is
                // "2" and the UserId claim parses as an integer.
                vendedorId = vid;
            }

            // A missing or non-positive top becomes 20: null, 0 or -3 give 20, and 5 gives 5. A
            // missing restarNotasCredito becomes false.
            var response = await service.ObtenerTopArticulosVendidosAsync(
                vendedorId: vendedorId,
                top: top > 0 ? top.Value : 20,
                fechaDesde: fechaDesde,
                fechaHasta: fechaHasta,
                rubroId: rubroId,
                marcaId: marcaId,
                clienteId: clienteId,
                restarNotasCredito: restarNotasCredito ?? false,
                compExcluidos: compExcluidos);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        })
        .WithName("TopArticulosVendidos")
        .WithTags("Estadísticas - Movimientos")
        .Produces<EstadisticasMovConsultaResponseDTO>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status400BadRequest)
        .Produces(StatusCodes.Status401Unauthorized);

        // Interno-only detail query with the same body-to-service flow and error-status mapping as
        // the consultar endpoint.
        app.MapPost("/estadisticas/mov/detalle", [Authorize(Roles = "Interno", AuthenticationSchemes = "Bearer")]
        async ( [FromBody] EstadisticasMovDetalleRequestDTO request,
                [FromServices] IEstadisticasMovService service) =>
        {
            var response = await service.ConsultarDetalleAsync(request);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        })
        .WithName("EstadisticasMovDetalle")
        .WithTags("Estadísticas - Movimientos")
        .Produces<EstadisticasMovDetalleResponseDTO>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status400BadRequest)
        .Produces(StatusCodes.Status401Unauthorized);
    }
}
