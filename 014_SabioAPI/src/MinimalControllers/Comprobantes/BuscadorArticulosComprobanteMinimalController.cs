/*
 * Exposes one POST route for searching articles while building a document. The route is open to
 * Bearer-authenticated users in any one of three roles. The handler passes the request body to
 * IBuscadorArticulosComprobanteService and turns the service's Success flag and error code into
 * the HTTP status.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Buscador;

namespace SabioAPI.MinimalControllers.Comprobantes;

/// <summary>
/// Buscador de artículos para NoCon/VenCom sobre <c>ARTICULOS</c>: sin precio; el stock sólo con
/// <c>ConStock</c> (<c>STKBUSARTI</c>). Roles <c>Interno</c>, <c>Cliente</c> y <c>Vendedor</c>.
/// </summary>
public static class BuscadorArticulosComprobanteMinimalController
{
    public static void Map(WebApplication app)
    {
        // The method group carries its own Authorize attribute, which minimal APIs read as the
        // route's authorization metadata.
        app.MapPost("/articulos/buscador-comprobante", BuscarAsync)
            .WithName("Articulos_BuscadorComprobante")
            .WithTags("Articulos")
            .WithDescription("Buscador de artículos para NoCon/VenCom sobre ARTICULOS. Sin precio; el stock, sólo con ConStock (STKBUSARTI).")
            .Produces<BuscadorArticulosComprobanteResponseDTO>(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized);
    }

    /// <summary>
    /// Uses the Bearer scheme only. A caller in any one of Interno, Cliente or Vendedor is let in,
    /// and anyone else gets 401 or 403 before the handler runs.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(
        AuthenticationSchemes = "Bearer",
        Roles = "Interno,Cliente,Vendedor")]
    private static async Task<IResult> BuscarAsync(
        [FromBody] BuscadorArticulosComprobanteRequestDTO? request,
        [FromServices] IBuscadorArticulosComprobanteService service)
    {
        // A missing or null body becomes an empty request, so the service always receives an
        // object. What an empty search returns is decided there.
        var response = await service.BuscarAsync(request ?? new BuscadorArticulosComprobanteRequestDTO());
        // On failure the whole response is still written as JSON. Its status comes from
        // Error.StatusCode, for example 404 stays 404, and falls back to 400 when Error is null.
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
    }
}
