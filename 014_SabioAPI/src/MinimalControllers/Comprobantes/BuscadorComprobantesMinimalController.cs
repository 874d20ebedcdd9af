/*
 * Exposes one POST route for the paged document search, limited to the Interno role. The handler
 * passes the body to IBuscadorComprobantesService and maps the service's Success flag and error
 * code onto the HTTP status.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.Buscador;

namespace SabioAPI.MinimalControllers.Comprobantes;

/// <summary>
/// Buscador paginado por perfil (<c>REMITOS</c>, <c>FACTURAS</c>, <c>LIQUIDACIONES</c>,
/// <c>MOVCONTABLES</c>, <c>RECIBOS</c>) — <c>POST /comprobantes/buscador</c> solo.
/// Carga liviana de la grilla: sin <c>COUNT(*)</c> ni totales.
/// </summary>
public static class BuscadorComprobantesMinimalController
{
    public static void Map(WebApplication app)
    {
        // Only this POST route is mapped. Any filtering by profile or paging is carried in the
        // body and done by the service.
        app.MapPost("/comprobantes/buscador", BuscarAsync)
            .WithName("Comprobantes_Buscador")
            .WithTags("Comprobantes")
            .WithDescription("Buscador liviano por perfil (REMITOS, FACTURAS, LIQUIDACIONES, MOVCONTABLES, RECIBOS). Sin COUNT ni totales.")
            .Produces<BuscadorComprobantesResponseDTO>(StatusCodes.Status200OK)
            .Produces(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status401Unauthorized);
    }

    /// <summary>
    /// This is narrower than the article search: only Bearer users in the Interno role get through.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static async Task<IResult> BuscarAsync(
        [FromBody] BuscadorComprobantesRequestDTO? request,
        [FromServices] IBuscadorComprobantesService service)
    {
        // A null body is replaced by a new empty request, so the service never receives null.
        var response = await service.BuscarAsync(request ?? new BuscadorComprobantesRequestDTO());
        // Success returns 200. Otherwise the status is taken from Error.StatusCode, or 400 when
        // Error is null, with the response as the JSON body.
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
    }
}
