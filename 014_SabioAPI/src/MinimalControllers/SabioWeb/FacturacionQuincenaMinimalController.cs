/*
 * Maps six facturacion-quincena endpoints, all limited to bearer users in the Interno role, that
 * pass a body DTO or nothing to IFacturacionQuincenaService and relay its response object. The
 * endpoints cover lookups, a query, a preview and the invoicing itself, a progress read, and a
 * detail query. Every handler turns the response into HTTP in the same way, so changing that
 * mapping means changing all six handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.FacturacionQuincena;

namespace SabioAPI.MinimalControllers.SabioWeb;

public static class FacturacionQuincenaMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("facturacion-quincena/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IFacturacionQuincenaService service) =>
        {
            var response = await service.ObtenerLookupsAsync();
            // Success gives 200 with the whole response object; otherwise the same object is sent
            // as JSON with Error.StatusCode, or 400 when Error is null, e.g. an Error with
            // StatusCode 409 gives 409.
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
        });

        app.MapPost("facturacion-quincena/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] FacturacionQuincenaConsultaDTO filtro,
                   [FromServices] IFacturacionQuincenaService service) =>
        {
            var response = await service.ConsultarAsync(filtro);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
        });

        // Preview and facturar both take a FacturacionQuincenaFacturarDTO, so a client can send
        // the same body to one and then the other.
        app.MapPost("facturacion-quincena/vista-previa", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] FacturacionQuincenaFacturarDTO pedido,
                   [FromServices] IFacturacionQuincenaService service) =>
        {
            var response = await service.PrevisualizarAsync(pedido);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
        });

        app.MapPost("facturacion-quincena/facturar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] FacturacionQuincenaFacturarDTO pedido,
                   [FromServices] IFacturacionQuincenaService service) =>
        {
            var response = await service.FacturarAsync(pedido);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
        });

        // This is the only synchronous handler: ObtenerProgreso returns its response directly,
        // with nothing to await.
        app.MapGet("facturacion-quincena/progreso", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            ([FromServices] IFacturacionQuincenaService service) =>
        {
            var response = service.ObtenerProgreso();
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
        });

        // Detail is a POST, so its filter arrives as a JSON body and not in the query string.
        app.MapPost("facturacion-quincena/detalle", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] FacturacionQuincenaDetalleDTO filtro,
                   [FromServices] IFacturacionQuincenaService service) =>
        {
            var response = await service.ConsultarDetalleAsync(filtro);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
        });
    }
}
