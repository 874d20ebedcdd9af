/*
 * Maps the non-accounting voucher query and the order-delivery summary and detail endpoints for
 * the Interno, Cliente and Vendedor roles with Bearer tokens. Each handler fills defaults for
 * missing route, query or body values, calls its injected service and turns the outcome into 200,
 * 404 or 400.
 */
using Comunes.Models.Cuentas;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Pedidos;

namespace SabioAPI.MinimalControllers.SabioWeb;

/// <summary>
/// Comprobantes no contables: consulta paginada y <b>entregas</b> de pedidos (resumen y detalle).
/// </summary>
public class ComprobantesMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost("comprobantes/get/{filtroCom?}/{nroPagina?}/{nRegistros?}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromRoute] string? filtroCom, [FromRoute] int? nroPagina, [FromRoute] int? nRegistros, [FromBody] ComprobantesFilter filtros, [FromServices] IComprobantesNoContablesService comprobantesNoContablesService) =>
            {
                // Omitted route segments default to an empty filter text, page 0 and 100 rows, and
                // a missing body becomes a new ComprobantesFilter.
                List<Comunes.Models.Stock.Pedido> comprobantes = await comprobantesNoContablesService.ConsultaComprobantesNoConAsync(filtros ?? new ComprobantesFilter(), filtroCom ?? string.Empty, nroPagina ?? 0, nRegistros ?? 100);
                // An empty result list answers 404 rather than an empty 200.
                return comprobantes.Count > 0 ? Results.Ok(comprobantes) : Results.NotFound();
            });

        app.MapPost("comprobantes/pedidos/entregas",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async ([FromBody] PedidosEntregasRequestDTO request, [FromServices] IPedidosEntregasService entregas) =>
            {
                // A null request or a null Numints list is sent to the service as an empty list.
                PedidosEntregasResponseDTO response = await entregas.ResumenAsync(request?.Numints ?? new List<int>());
                return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
            });

        // The int constraint stops non-numeric segments from matching this route, and conStock
        // defaults to false when it is absent.
        app.MapGet("comprobantes/pedidos/{numint:int}/entregas",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
            async (int numint, [FromServices] IPedidosEntregasService entregas, [FromQuery] bool? conStock) =>
            {
                PedidoEntregasResponseDTO response = await entregas.DetalleAsync(numint, conStock ?? false);
                if (response.Success) { return Results.Ok(response); }
                // Only an error whose StatusCode is 404 becomes NotFound. Any other failure,
                // including one with no Error, becomes 400.
                return response.Error?.StatusCode == 404 ? Results.NotFound(response.Error) : Results.BadRequest(response.Error);
            });
    }
}
