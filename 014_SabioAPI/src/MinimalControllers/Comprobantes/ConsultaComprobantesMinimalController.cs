/*
 * Exposes the comprobante query screen over HTTP as minimal API routes under
 * /comprobantes/consulta: filter lookups, the grid query, detail, images, accounting views and the
 * actions on a comprobante. Map runs once at startup on the WebApplication. Each handler gets its
 * service from dependency injection per request, awaits one service call (two for the asiento
 * detail) and turns the result into an HTTP response. Every route requires a Bearer-authenticated
 * caller in the Interno role. Results with a Success flag become 200, or 400 with the same body;
 * null results become 404; the rest always answer 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using Microsoft.AspNetCore.Mvc;
using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.MinimalControllers.Comprobantes;

/// <summary>Consulta de comprobantes: filtros, grilla, detalle y acciones.</summary>
public static class ConsultaComprobantesMinimalController
{
    /// <summary>
    /// Keeps no state of its own. All per-request work happens inside the lambdas, which receive
    /// their services through [FromServices]. The authorization requirement is attached to each
    /// route by its own RequireAuthorization call rather than to a group, so any route added here
    /// needs that call to carry the same requirement.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Takes no parameters and passes the service result straight to Results.Ok, so this route
        // answers 200 whatever the service returns.
        app.MapGet("/comprobantes/consulta/lookups", async ([FromServices] IFiltrosComprobantesService filtrosService) =>
        {
            var lookups = await filtrosService.ObtenerLookupsConsultaComprobantesAsync();
            return Results.Ok(lookups);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // The :int constraint makes a segment such as /choferes/abc fail to match this route, so
        // routing answers 404 and the handler never runs. A path like /choferes/12 binds 12 to
        // transporte.
        app.MapGet("/comprobantes/consulta/lookups/choferes/{transporte:int}", async (int transporte, [FromServices] IFiltrosComprobantesService filtrosService) =>
        {
            var choferes = await filtrosService.ObtenerChoferesPorTransporteAsync(transporte);
            return Results.Ok(choferes);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Same shape as the drivers lookup, but for vehicles. A client that needs both lists makes
        // two requests with the same transporte id.
        app.MapGet("/comprobantes/consulta/lookups/vehiculos/{transporte:int}", async (int transporte, [FromServices] IFiltrosComprobantesService filtrosService) =>
        {
            var vehiculos = await filtrosService.ObtenerVehiculosPorTransporteAsync(transporte);
            return Results.Ok(vehiculos);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/consultar", async ([FromBody] ConsultaComprobantesFiltrosDTO filtros, [FromServices] IConsultaComprobantesService consultaService) =>
        {
            // If the body deserializes to null, a default-constructed filter takes its place, so
            // ConsultarAsync never receives a null argument.
            filtros ??= new ConsultaComprobantesFiltrosDTO();
            var response = await consultaService.ConsultarAsync(filtros);
            // A failed query still returns the whole response object, only with status 400 instead
            // of 200, so the client reads errors from the same shape it gets on success. Most of
            // the routes below repeat this mapping.
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // tabla is not in the route template, so minimal API binding reads it from the query
        // string. asient and tabla are passed on unchanged, and the answer is always 200, so a
        // missing image is reported only inside the payload.
        app.MapGet("/comprobantes/consulta/imagen/{asient:int}", async (int asient, string tabla, [FromServices] IConsultaComprobantesService consultaService) =>
        {
            var response = await consultaService.ObtenerImagenAsync(asient, tabla);
            return Results.Ok(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // This route has no Success check. A null from ObtenerDetalleAsync becomes a 404 with no
        // body, and any other value becomes 200.
        app.MapPost("/comprobantes/consulta/detalle", async ([FromBody] ComprobanteDetalleRequestDTO request, [FromServices] IConsultaComprobantesService consultaService) =>
        {
            var response = await consultaService.ObtenerDetalleAsync(request);
            return response == null ? Results.NotFound() : Results.Ok(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Anular and recuperar share one URL and one service method, so which of the two happens
        // is decided inside AnularRecuperarAsync and not by the route.
        app.MapPost("/comprobantes/consulta/anular-recuperar", async ([FromBody] ConsultaComprobanteAccionRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.AnularRecuperarAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Eliminar, anular-recuperar, importar-origen, desaplicar, datos-reimpresion, reimprimir
        // and liquidacion all bind the same ConsultaComprobanteAccionRequestDTO body. A change to
        // that DTO affects all seven routes at once.
        app.MapPost("/comprobantes/consulta/eliminar", async ([FromBody] ConsultaComprobanteAccionRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.EliminarAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // A body that cannot be read as ConsultaComprobanteModificarRequestDTO is rejected by the
        // framework with 400 before the handler runs.
        app.MapPost("/comprobantes/consulta/modificar", async ([FromBody] ConsultaComprobanteModificarRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.ModificarAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/cambiar-estado", async ([FromBody] ConsultaComprobanteCambiarEstadoRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.CambiarEstadoAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Returns the service's asiento data, keyed by asient and the tabla query value, always
        // with 200. The /detalle route below goes through the accounting service instead.
        app.MapGet("/comprobantes/consulta/asiento/{asient:int}", async (int asient, string tabla, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.ObtenerAsientoAsync(asient, tabla);
            return Results.Ok(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Two services are injected because the detail takes two steps: the action service
        // resolves the comprobante to an asiento number, then the accounting service loads that
        // asiento.
        app.MapGet("/comprobantes/consulta/asiento/{asient:int}/detalle", async (int asient, string tabla, [FromServices] IConsultaComprobantesAccionesService accionesService,
            [FromServices] IContabilidadConsultasService contabilidadService) =>
        {
            var nroAsiento = await accionesService.ResolverNumeroAsientoAsync(asient, tabla);
            // A resolved number of zero or less is treated as not found, and the accounting
            // service is not called. For example, a result of 0 returns 404 here, while 1532 goes
            // on to ObtenerAsientoAsync(1532).
            if (nroAsiento <= 0)
            {
                return Results.NotFound();
            }

            // Only the resolved number is used from here on. Two comprobantes that resolve to the
            // same number therefore get the same asiento back.
            var response = await contabilidadService.ObtenerAsientoAsync(nroAsiento);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Uses the same asient plus tabla addressing as the asiento route and always answers 200.
        app.MapGet("/comprobantes/consulta/aplicaciones/{asient:int}", async (int asient, string tabla, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.ObtenerAplicacionesAsync(asient, tabla);
            return Results.Ok(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // compro has no route constraint, so any single path segment is accepted and passed on as
        // text.
        app.MapGet("/comprobantes/consulta/reglas-destino/{compro}", async (string compro, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.ObtenerReglasDestinoAsync(compro);
            return response == null ? Results.NotFound() : Results.Ok(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapGet("/comprobantes/consulta/hacer-otro/destinos/{compro}", async (string compro, bool? cruzado, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            // cruzado is an optional query value. When it is absent, the nullable bool is null and
            // ?? turns it into false, so a request without cruzado behaves like one with
            // cruzado=false.
            var response = await accionesService.ObtenerDestinosHacerOtroAsync(compro, cruzado ?? false);
            return Results.Ok(response);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Regenerar binds its own request DTO but reports failure the same way: 400 carrying the
        // full response body.
        app.MapPost("/comprobantes/consulta/regenerar", async ([FromBody] ConsultaComprobanteRegenerarRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.RegenerarAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/importar-origen", async ([FromBody] ConsultaComprobanteAccionRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.ImportarOrigenAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/desaplicar", async ([FromBody] ConsultaComprobanteAccionRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.DesaplicarAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/datos-reimpresion", async ([FromBody] ConsultaComprobanteAccionRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.DatosReimpresionAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/reimprimir", async ([FromBody] ConsultaComprobanteAccionRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.ReimprimirAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/enviar-mail", async ([FromBody] ConsultaComprobanteEnviarMailRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.EnviarMailAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/liquidacion", async ([FromBody] ConsultaComprobanteAccionRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.ObtenerLiquidacionAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/ajustar-liquidacion", async ([FromBody] ConsultaComprobanteAjustarLiqRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.AjustarLiquidacionAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // EnviarFriarAsync and EnviarRalmevanAsync, on the next route, each bind a dedicated
        // request DTO and use the Success-based 200/400 mapping.
        app.MapPost("/comprobantes/consulta/friar", async ([FromBody] ConsultaComprobanteFriarRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.EnviarFriarAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        app.MapPost("/comprobantes/consulta/ralmevan", async ([FromBody] ConsultaComprobanteRalmevanRequestDTO request, [FromServices] IConsultaComprobantesAccionesService accionesService) =>
        {
            var response = await accionesService.EnviarRalmevanAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // Saving and deleting share the /imagen path and are told apart from each other by HTTP
        // method. Like the GET by asient, they go to IConsultaComprobantesService rather than the
        // actions service.
        app.MapPost("/comprobantes/consulta/imagen", async ([FromBody] ConsultaComprobanteImagenGuardarRequestDTO request, [FromServices] IConsultaComprobantesService consultaService) =>
        {
            var response = await consultaService.GuardarImagenAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });

        // The delete data arrives in the request body, not in route or query values, so a client
        // must send a JSON body with this DELETE request.
        app.MapDelete("/comprobantes/consulta/imagen", async ([FromBody] ConsultaComprobanteImagenEliminarRequestDTO request, [FromServices] IConsultaComprobantesService consultaService) =>
        {
            var response = await consultaService.EliminarImagenAsync(request);
            return response.Success ? Results.Ok(response) : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = "Bearer", Roles = "Interno" });
    }
}
