/*
 * Registers the GET and POST endpoints under the "comprobantes-con/venta" path prefix. Each one
 * requires a Bearer token in the "Interno" role. Every handler takes its service from dependency
 * injection, awaits one call and turns the result into an HTTP response. Lookups answer 200.
 * Calculation, saving and mail endpoints choose 200 or 400 from the response's Success flag. The
 * remito-list endpoint answers 401 when the caller has no alias claim, and the stock-detail
 * endpoint answers 404 when its query yields null. The handlers share no state, so Map only has to
 * run during startup, before requests are served.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.MinimalControllers.SabioWeb;

/// <summary>
/// Static holder with no fields, so the routes depend only on the services injected per request.
/// </summary>
public static class VenComMinimalController
{
    /// <summary>
    /// Each route is bound to the given application. Two routes share the mail-tras-grabar path,
    /// but one is a GET that ends in an asiento segment and the other is a POST without it, so they
    /// do not collide.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // GET /comprobantes-con/venta/config/{codigo}
        app.MapGet("comprobantes-con/venta/config/{codigo}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, [FromServices] IVenComService service) =>
            {
                // The route segment is passed on unchanged, and the result is returned as 200
                // without checking it.
                ComprobanteConfigDTO config = await service.GetConfigAsync(codigo);
                return Results.Ok(config);
            });

        // GET /comprobantes-con/venta/talonarios/{codigo}?cuenta=11612&titular=
        app.MapGet("comprobantes-con/venta/talonarios/{codigo}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, int cuenta, int? titular, [FromServices] IVenComService service) =>
            {
                // cuenta is a non-nullable int, so a request without it is rejected before the
                // handler runs. titular is optional and is sent as 0 when absent, so the service
                // always receives a number.
                TalonariosVenComResponse response = await service.ObtenerTalonariosAsync(codigo, cuenta, titular ?? 0);
                return Results.Ok(response);
            });

        // GET /comprobantes-con/venta/localidades-entrega
        app.MapGet("comprobantes-con/venta/localidades-entrega",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IVenComService service) =>
            {
                List<LocalidadEntregaDTO> localidades = await service.ObtenerLocalidadesEntregaAsync();
                return Results.Ok(localidades);
            });

        // GET /comprobantes-con/venta/medios-contado/{codigo}
        app.MapGet("comprobantes-con/venta/medios-contado/{codigo}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, [FromServices] IVenComContadoService service) =>
            {
                // This endpoint uses the cash-sale service rather than the general sale service.
                VenComMediosContadoDTO medios = await service.ObtenerMediosContadoAsync(codigo);
                return Results.Ok(medios);
            });

        // POST /comprobantes-con/venta/calcular-articulo
        app.MapPost("comprobantes-con/venta/calcular-articulo",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] CalcularArticuloRequest request, [FromServices] IVenComService service) =>
            {
                CalcularArticuloResponse response = await service.CalcularArticuloAsync(request);
                // The service reports failure through Success instead of throwing. The same body
                // is returned with either status, so the client sees the error details under a
                // 400.
                return response.Success ? Results.Ok(response) : Results.BadRequest(response);
            });

        // POST /comprobantes-con/venta/listas-remitos-sin-obra
        // Devuelve, para cada renglón de remito origen sin obra, un código de lista.
        app.MapPost("comprobantes-con/venta/listas-remitos-sin-obra",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ListasRemitosSinObraRequest request, HttpContext httpContext, [FromServices] IObrasNoConService obras) =>
            {
                // The alias is taken from the current request's claims rather than from the body.
                string? aliasTitular = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
                if (string.IsNullOrEmpty(aliasTitular))
                {
                    // A token can pass the role check and still lack the alias. In that case the
                    // call stops here with 401 and the service is never reached.
                    return Results.Unauthorized();
                }

                // A null body or a null list is replaced by an empty list, so the service always
                // receives a list. The reply maps each origin line number (int) to a short list
                // code.
                Dictionary<int, short> result = await obras.ListasRemitosSinObraAsync(aliasTitular, request?.RenglonesOrigen ?? new List<int>());
                return Results.Ok(result);
            });

        // POST /comprobantes-con/venta/calcular-percepciones
        app.MapPost("comprobantes-con/venta/calcular-percepciones",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] CalcularPercepcionesRequest request, [FromServices] IPercepcionesService service) =>
            {
                CalcularPercepcionesResponse response = await service.CalcularAsync(request);
                // Same Success-based choice between 200 and 400 as the other calculation
                // endpoints.
                return response.Success ? Results.Ok(response) : Results.BadRequest(response);
            });

        // POST /comprobantes-con/venta/grabar
        app.MapPost("comprobantes-con/venta/grabar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] GrabarVenComRequest request, [FromServices] IGrabacionVenComPantallaService grabacion) =>
            {
                GrabarVenComResponse response = await grabacion.GrabarAsync(request);
                // Saving follows the same pattern: a failed save returns its response body with
                // status 400.
                return response.Success ? Results.Ok(response) : Results.BadRequest(response);
            });

        // GET /comprobantes-con/venta/mail-tras-grabar/{asiento}
        // Resuelve a dónde mandar el comprobante recién grabado.
        app.MapGet("comprobantes-con/venta/mail-tras-grabar/{asiento}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int asiento, [FromServices] IComprobanteMailTrasGrabarService service) =>
            {
                // asiento must parse as an int from the route. The service signals failure through
                // Success on the returned DTO.
                ComprobanteMailDestinosDTO destinos = await service.ObtenerDestinosAsync(asiento);
                return destinos.Success ? Results.Ok(destinos) : Results.BadRequest(destinos);
            });

        // POST /comprobantes-con/venta/mail-tras-grabar
        // Envía el mail de un comprobante generado por VenCom.
        app.MapPost("comprobantes-con/venta/mail-tras-grabar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ComprobanteMailEnviarRequest request, [FromServices] IComprobanteMailTrasGrabarService service) =>
            {
                ComprobanteMailEnviarResponse response = await service.EnviarAsync(request);
                // Sending is a separate POST, so resolving the destinations with the GET never
                // sends anything.
                return response.Success ? Results.Ok(response) : Results.BadRequest(response);
            });

        // GET /comprobantes-con/venta/seriales-disponibles/{codart}?deposito=1
        app.MapGet("comprobantes-con/venta/seriales-disponibles/{codart}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codart, short deposito, [FromServices] IVenComService service) =>
            {
                // deposito is a required short query value. A request without it is rejected
                // before the service is called.
                List<SerialDisponibleDTO> seriales = await service.ObtenerSerialesDisponiblesAsync(codart, deposito);
                return Results.Ok(seriales);
            });

        // GET /comprobantes-con/venta/seriales/buscar?texto=PRD%5C6e67&compro=0000815280002&codart=30027
        // Resuelve un serial escaneado. compro = NroComprobante de la compra; codart = articulo del renglon.
        app.MapGet("comprobantes-con/venta/seriales/buscar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string texto, string compro, string? codart, [FromServices] ISerialesComprobanteService service) =>
            {
                // The third argument is always true for this endpoint. codart may be null when the
                // query omits it, and compro is required.
                SerialEscaneadoDTO resultado = await service.BuscarAsync(texto, compro, true, codart);
                return Results.Ok(resultado);
            });

        // GET /comprobantes-con/venta/alicuotas-iva
        app.MapGet("comprobantes-con/venta/alicuotas-iva",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesNoContablesService service) =>
            {
                // Takes no input and returns the full list from the service as 200.
                List<AlicuotaIvaDTO> alicuotas = await service.ObtenerAlicuotasIvaAsync();
                return Results.Ok(alicuotas);
            });

        // GET /comprobantes-con/venta/stock-detalle/{codart}?deposito=1&cuenta=201&tipoComprobante=1
        app.MapGet("comprobantes-con/venta/stock-detalle/{codart}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codart, short deposito, int cuenta, short? tipoComprobante, [FromServices] INoConStockDetalleService stockDetalleService) =>
            {
                // A zero, negative or omitted tipoComprobante is replaced by 1 before the query;
                // for example 0 or -3 is turned into 1.
                NoConStockDetalleDTO resultado = await stockDetalleService
                    .ConsultarAsync(codart, deposito, cuenta, tipoComprobante is null or <= 0 ? (short)1 : tipoComprobante.Value);

                // Unlike the other lookups, a null result here becomes 404 rather than 200.
                return resultado == null
                    ? Results.NotFound()
                    : Results.Ok(resultado);
            });
    }
}
