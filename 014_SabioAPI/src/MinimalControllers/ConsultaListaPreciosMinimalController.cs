/*
 * Registers five HTTP endpoints under one article price-list route prefix, each restricted to
 * Bearer-authenticated callers in the Interno role. Each handler gets its service from dependency
 * injection, awaits one call and turns the result into an HTTP response: a null result becomes
 * 404, a false Success flag becomes 400, and anything else becomes 200 with the payload. The class
 * holds no state, and Map must run on the app during startup.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Stock.ConsultaElementos;

namespace SabioAPI.MinimalControllers;

public class ConsultaListaPreciosMinimalController
{
    public static void Map(WebApplication app)
    {
        // The lookups endpoint has no failure branch, so it returns 200 with whatever the service
        // produces.
        app.MapGet("/articulos/consulta-listaprecios/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromServices] IFiltrosArticulosService filtrosService) =>
        {
            ConsultaElementosLookupsDTO lookups = await filtrosService.ObtenerLookupsConsultaElementosAsync(false);
            return Results.Ok(lookups);
        });

        app.MapPost("/articulos/consulta-listaprecios/consultar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            [FromBody] ConsultaListaPreciosFiltrosDTO? filtros,
            [FromServices] IConsultaListaPreciosService service) =>
        {
            // A missing body is replaced with an empty filter object, so the service never
            // receives null; a failed response is still returned as the 400 body so its details
            // reach the caller.
            ConsultaListaPreciosResponseDTO response = await service.ConsultarAsync(filtros ?? new ConsultaListaPreciosFiltrosDTO());
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });

        // When the query string is omitted, GET .../articulo/A1/precios-listas calls the service
        // with ("A1", 1, null, 0).
        app.MapGet("/articulos/consulta-listaprecios/articulo/{codart}/precios-listas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            string codart,
            [FromServices] IConsultaListaPreciosService service,
            short moneda = 1,
            DateTime? fecha = null,
            short categoria = 0) =>
        {
            ConsultaListaPreciosArticuloListasDTO? item = await service.ObtenerPreciosListasArticuloAsync(codart, moneda, fecha, categoria);
            return item == null
                ? Results.NotFound($"No existe el artículo {codart}.")
                : Results.Ok(item);
        });

        app.MapGet("/articulos/consulta-listaprecios/articulo/{codart}/stock-detalle", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            string codart,
            [FromServices] IConsultaListaPreciosService service,
            short deposito = 0) =>
        {
            // deposito defaults to 0; a null result is reported as 404 naming the requested code.
            NoConStockDetalleDTO? item = await service.ObtenerStockDetalleAsync(codart, deposito);
            return item == null
                ? Results.NotFound($"No existe el artículo {codart}.")
                : Results.Ok(item);
        });

        app.MapPut("/articulos/consulta-listaprecios/articulo/obsolmedorn", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            [FromBody] ConsultaListaPreciosObsolmedornRequestDTO request,
            [FromServices] IConsultaListaPreciosService service) =>
        {
            // Because request is non-nullable, minimal APIs reject an empty body with 400 before
            // this line runs.
            ResponseModelDTO response = await service.ActualizarObsolmedornAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });
    }
}
