/*
 * Registers authenticated minimal-API endpoints under the comprobantes-nocon prefix. Each endpoint
 * accepts only Bearer tokens in the Interno role, and together they let a client look up serials,
 * stock, rates, accounts, cost centres, works, transports and rules, calculate lines and save a
 * non-accounting voucher. Most handlers are thin adapters: they bind route, query or body values,
 * call one injected service, and map the result to a status, usually 200 when the returned DTO
 * reports Success and 400 with the same body otherwise. The save endpoint chains four services in
 * a fixed order: privilege guard, idempotent execution, the save itself, then the counter-voucher
 * step. Map takes the built WebApplication and adds every route to it, and the handlers share no
 * state beyond the services resolved per request.
 */
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Repartos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace SabioAPI.MinimalControllers.SabioWeb;

/// <summary>
/// Maps minimal endpoints for Comprobantes No Contables.
/// Endpoints:
/// - POST comprobantes-nocon/calcular-articulo - Calcula articulo en comprobante
/// - GET comprobantes-nocon/alicuotas-iva - Obtiene maestro de alícuotas de IVA
/// - POST comprobantes-nocon/grabar - Graba comprobante no contable
/// </summary>
public static class ComprobantesNoContablesMinimalController
{
    /// <summary>
    /// Maps all Comprobantes No Contables endpoints to the web application.
    /// </summary>
	public static void Map(WebApplication app)
    {
        // deposito is not in the route template, so it is bound from the query string; as a
        // non-nullable short it is required, and a request without it is rejected with 400 before
        // the lambda runs.
        app.MapGet("comprobantes-nocon/seriales-disponibles/{codart}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codart, short deposito, [FromServices] ISerialesComprobanteService service) =>
            {
                // Any exception from the service becomes a generic problem response (status 500 by
                // default) with a fixed Spanish message, so exception details never reach the
                // caller; no other handler here catches every exception.
                try
                {
                    List<SerialDisponibleDTO> disponibles = await service.DisponiblesAsync(codart, deposito);
                    return Results.Ok(disponibles);
                }
                catch (Exception)
                {
                    return Results.Problem("No se pudieron traer los números de serie del artículo.");
                }
            });

        // texto and compro are required query values while codart may be omitted; the search
        // always receives a fixed false third argument, and the result is returned as 200 with no
        // failure branch.
        app.MapGet("comprobantes-nocon/seriales/buscar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string texto, string compro, string? codart, [FromServices] ISerialesComprobanteService service) =>
            {
                SerialEscaneadoDTO RES = await service.BuscarAsync(texto, compro, false, codart);
                return Results.Ok(RES);
            });

        app.MapPost("comprobantes-nocon/calcular-articulo",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] CalcularArticuloRequest request,
                   [FromServices] IComprobantesNoContablesService service) =>
            {
                // From this endpoint the service always receives null as its second argument.
                CalcularArticuloResponse RES = await service.CalcularArticuloEnComprobanteAsync(request, null);
                
                // The body is the same object in both cases and only the status code follows
                // Success, so clients read error details from the body of a 400.
                return RES.Success ? Results.Ok(RES) : Results.BadRequest(RES);
            });

        app.MapGet("comprobantes-nocon/alicuotas-iva",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesNoContablesService service) =>
            {
                List<AlicuotaIvaDTO> result = await service.ObtenerAlicuotasIvaAsync();

                return Results.Ok(result);
            });

        app.MapGet("comprobantes-nocon/transportes",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IFiltrosRepartosService filtrosRepartosService) =>
            {
                FiltrosRepartosConfigDTO result = await filtrosRepartosService.ObtenerFiltrosRepartosAsync();

                // When the configuration has no Transportes list an empty list is sent, so the
                // client always gets a JSON array rather than null; the rest of the filter
                // configuration is not returned.
                return Results.Ok(result.Transportes ?? new List<QuataTia.DTOs.Configuration.FiltroOpcionDTO>());
            });

        app.MapGet("comprobantes-nocon/choferes-por-transporte",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int transporteId, [FromServices] IFiltrosRepartosService filtrosRepartosService) =>
            {
                // transporteId is a required query value, and the list is passed through
                // unchanged, so an unknown transport yields 200 with whatever the service returns
                // rather than 404.
                List<QuataTia.DTOs.Configuration.FiltroOpcionDTO> result = await filtrosRepartosService.ObtenerChoferesPorTransporteAsync(transporteId);

                return Results.Ok(result);
            });

        app.MapGet("comprobantes-nocon/vehiculos-por-transporte",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int transporteId, [FromServices] IFiltrosRepartosService filtrosRepartosService) =>
            {
                List<FiltroVehiculoOpcionDTO> result = await filtrosRepartosService.ObtenerVehiculosPorTransporteAsync(transporteId);

                return Results.Ok(result);
            });

        app.MapPost("comprobantes-nocon/grabar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] GrabarNoConRequest request,
                   [FromServices] IComprobantesNoContablesService service,
                   [FromServices] IComprobantesPantallaGuard guard,
                   [FromServices] IGrabacionIdempotenteService idempotencia,
                   [FromServices] IContraComprobanteService contraComprobante) =>
            {
                // Guard defensivo de privilegios: si el comprobante no puede grabarse
                // para el usuario, rechazar antes de tocar la persistencia.
                string? errorPrivilegio = await guard.ValidarGrabacionAsync(
                    PantallaComprobante.NoCon, request?.CodigoComprobante);
                // A non-null guard message means rejection; the reply uses the save response shape
                // so clients handle both paths with one DTO, and neither the idempotency service
                // nor the save is reached.
                if (errorPrivilegio is not null)
                    return Results.BadRequest(new GrabarNoConResponse { Success = false, Error = errorPrivilegio });

                // Idempotencia: protege contra doble-click + multi-tab de un mismo comprobante.
                GrabarNoConResponse RES = await idempotencia.EjecutarAsync(
                    request.IdempotencyKey,
                    async () =>
                    {
                        // This work runs inside a delegate handed to the idempotency service
                        // together with request.IdempotencyKey, a predicate on Success and a
                        // factory for the busy reply, so the save and the counter-voucher step run
                        // only if that service invokes the delegate.
                        GrabarNoConResponse grabado = await service.GrabarComprobanteNoContableAsync(request);
                        // Counter-voucher processing needs a successful save with a positive
                        // Numint and a request header whose Numint is zero or below. Example:
                        // header Numint 0 and saved Numint 1523 leads to processing with 1523;
                        // header Numint 1523 skips it and leaves ContraComprobante as the save
                        // returned it.
                        if (grabado.Success && grabado.Numint > 0 && request.Cabecera.Numint <= 0)
                        {
                            // The counter-voucher result is attached to the same response object,
                            // so it travels back together with the save outcome.
                            grabado.ContraComprobante = await contraComprobante
                                .ProcesarTrasNoConAsync(request.CodigoComprobante, grabado.Numint);
                        }
                        return grabado;
                    },
                    r => r.Success,
                    () => new GrabarNoConResponse
                    {
                        Success = false,
                        Error = "Este comprobante ya se está grabando. Esperá unos segundos y " +
                                "fijate en la consulta antes de volver a intentar.",
                    });

                // Failed saves and the busy reply, if the idempotency service returns it, both
                // become 400 with the response as body.
                return RES.Success ? Results.Ok(RES) : Results.BadRequest(RES);
            });

        app.MapPost("comprobantes-nocon/reglas",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ObtenerReglasRequest request,
                   [FromServices] IComprobantesNoContablesService service) =>
            {
                // The three reglas endpoints post a request DTO to one service method each and
                // mirror its Success flag as 200 or 400 with the same body.
                ObtenerReglasResponse RES = await service.ObtenerReglasAsync(request);

                return RES.Success ? Results.Ok(RES) : Results.BadRequest(RES);
            });

        app.MapPost("comprobantes-nocon/reglas/aplicar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AplicarReglasRequest request,
                   [FromServices] IComprobantesNoContablesService service) =>
            {
                AplicarReglasResponse RES = await service.AplicarReglasAsync(request);

                return RES.Success ? Results.Ok(RES) : Results.BadRequest(RES);
            });

        app.MapPost("comprobantes-nocon/reglas/limpiar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] LimpiarPendientesReglasRequest request,
                   [FromServices] IComprobantesNoContablesService service) =>
            {
                LimpiarPendientesReglasResponse RES = await service.LimpiarPendientesReglasAsync(request);

                return RES.Success ? Results.Ok(RES) : Results.BadRequest(RES);
            });

        app.MapGet("comprobantes-nocon/cuenta-info/{cuentaId:int}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int cuentaId, [FromServices] IComprobantesNoContablesService service) =>
            {
                NoConCuentaInfoDTO? info = await service.ObtenerCuentaInfoNoConAsync(cuentaId);

                // A null result means no data for that account and becomes an empty 404.
                return info is not null ? Results.Ok(info) : Results.NotFound();
            });

        app.MapGet("comprobantes-nocon/grabado/{compro}/{numint}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string compro, int numint, [FromServices] IComprobantesNoContablesService service) =>
            {
                ComprobanteNoContableEnCarritoDTO result = await service.ObtenerComprobanteNoContableGrabadoAsync(compro, numint);

                // Unlike most endpoints, a failed result maps to 404 rather than 400 and still
                // carries the DTO as body.
                return result.Success ? Results.Ok(result) : Results.NotFound(result);
            });

        app.MapGet("comprobantes-nocon/centros-costo/{codigo}/{cuentaId:int}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, int cuentaId, [FromServices] IComprobantesNoContablesService service) =>
            {
                // cuentaId has an int route constraint, so a non-numeric segment does not match
                // this route at all; an empty list is still returned as 200.
                List<NoConComboItemDTO> items = await service.ObtenerCentrosCostoNoConAsync(codigo, cuentaId);

                return Results.Ok(items);
            });

        app.MapGet("comprobantes-nocon/obras/{codigo}/{cuentaId:int}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codigo, int cuentaId, int? incluir,
                   Microsoft.AspNetCore.Http.HttpContext httpContext,
                   [FromServices] IObrasNoConService obras) =>
            {
                // The Interno role alone is not enough here: a token whose claims yield no alias
                // gets 401 before the service is called.
                string? alias = SabioAPI.Services.ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();

                try
                {
                    // An omitted incluir query value is passed as 0.
                    NoConObrasCuentaDTO result = await obras.ObtenerObrasCuentaAsync(alias, codigo, cuentaId, incluir ?? 0);

                    return Results.Ok(result);
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException becomes 400 with its message as body; any
                    // other exception is not caught in this handler.
                    return Results.BadRequest(ex.Message);
                }
            });

        app.MapGet("comprobantes-nocon/tasa/{moneda:int}/{fecha}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (short moneda, DateTime fecha, [FromServices] IComprobantesNoContablesService service) =>
            {
                // fecha is parsed from its route segment by the framework, and a value that cannot
                // be parsed fails binding with 400 before this call.
                NoConTasaMonedaDTO tasa = await service.ObtenerTasaMonedaNoConAsync(moneda, fecha);

                return Results.Ok(tasa);
            });

        app.MapGet("comprobantes-nocon/stock-detalle/{codart}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string codart, short deposito, int cuenta, short? tipoComprobante,
                   [FromServices] INoConStockDetalleService stockDetalleService) =>
            {
                NoConStockDetalleDTO? detalle = await stockDetalleService
                    .ConsultarAsync(codart, deposito, cuenta, tipoComprobante is null or <= 0 ? (short)1 : tipoComprobante.Value);

                // A null detail becomes an empty 404.
                return detalle is null ? Results.NotFound() : Results.Ok(detalle);
            });
    }
}
