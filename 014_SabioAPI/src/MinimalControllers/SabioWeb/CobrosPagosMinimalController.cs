/*
 * Exposes the HTTP endpoints behind the collections-and-payments screen. Each handler checks its
 * route or query input, calls ICobrosPagosService or IComprobantesNoContablesService, and turns
 * the result into an HTTP response. Every route requires a Bearer token with the Interno or
 * Vendedor role. Routes keyed by an account ask IAlcanceCuentaService whether the caller may see
 * that account, either before loading data or after loading it from a stored voucher. Saving runs
 * a screen guard first and then an idempotent wrapper keyed by the client's IdempotencyKey, so a
 * repeated submit for a save still in progress gets a conflict message and does not save a second
 * time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.SabioWeb;

public static class CobrosPagosMinimalController
{
    /// <summary>
    /// Call once at startup on the built application. It only registers routes; all the logic runs
    /// later, per request, inside the lambdas, with services resolved from the request's container.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Configuración del comprobante por código.
        app.MapGet("/cobrospagos/config/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (string codigo, [FromServices] ICobrosPagosService service) =>
        {
            // Only InvalidOperationException from GetConfigAsync becomes a 404, with the exception
            // text in a "mensaje" field. Any other exception goes on to the host's error handling.
            try
            {
                return Results.Ok(await service.GetConfigAsync(codigo));
            }
            catch (InvalidOperationException ex)
            {
                return Results.NotFound(new { mensaje = ex.Message });
            }
        });

        // The steps run in a fixed order: screen guard, then the idempotent save, then mapping to
        // a status. A guard rejection returns before the idempotency service sees the key.
        app.MapPost("/cobrospagos/grabar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (
                [FromBody] ComprobanteContableRequestDTO dto,
                [FromServices] ICobrosPagosService service,
                [FromServices] IComprobantesPantallaGuard guard,
                [FromServices] IGrabacionIdempotenteService idempotencia) =>
            {
                // Guardia de pantalla FUERA de la idempotencia: una vista administradora
                // puede convivir con una grabación en curso y no debe tocar su caché.
                var errorVista = await guard.ValidarGrabacionAsync(
                    PantallaComprobante.CobPag, dto?.CodigoComprobante);
                // The guard returns null when saving is allowed. Otherwise it returns the
                // rejection text, which goes back as a 400 ErrorModelDTO without calling the
                // service.
                if (errorVista != null)
                {
                    return Results.BadRequest(new ErrorModelDTO
                    {
                        Detail = errorVista,
                        StatusCode = StatusCodes.Status400BadRequest
                    });
                }

                // EjecutarAsync receives the key, the save itself, a predicate that judges whether
                // the result counts as success (r.Success), and a factory for the reply used while
                // the same key is already being saved. That reply carries 409 only inside
                // Error.StatusCode; the mapping below still answers with HTTP 400 because Success
                // is false.
                var resp = await idempotencia.EjecutarAsync(
                    dto.IdempotencyKey,
                    () => service.GrabarComprobanteCobroPagoAsync(dto),
                    r => r.Success,
                    () => new GrabarComprobanteContableResponseDTO
                    {
                        Success = false,
                        Error = new ErrorModelDTO
                        {
                            Detail = "Este comprobante ya se está grabando. " +
                                     "Esperá unos segundos y fijate en la consulta " +
                                     "antes de volver a intentar.",
                            StatusCode = StatusCodes.Status409Conflict
                        }
                    });

                // A success returns 200 with the whole response. A failure returns 400 with only
                // the Error object, whatever status code that object holds.
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp.Error);
            });

        app.MapGet("/cobrospagos/bancos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerBancosAsync()));

        app.MapGet("/cobrospagos/cuentasbancos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerCuentasBancosAsync()));

        app.MapGet("/cobrospagos/retenciones-tipos/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (string codigo, [FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerTiposRetencionesAsync(codigo)));

        // When caja or turno is absent, the service receives 0 for it. What 0 selects is up to
        // ObtenerCuentasCajaAsync.
        app.MapGet("/cobrospagos/cuentascaja", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromQuery] short? caja, [FromQuery] int? turno, [FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerCuentasCajaAsync(caja ?? 0, turno ?? 0)));

        app.MapGet("/cobrospagos/talonarios/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (string codigo, [FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerTalonariosComprobanteAsync(codigo)));

        app.MapGet("/cobrospagos/cajas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerCajasAsync()));

        app.MapGet("/cobrospagos/turno-caja/{nroCaja:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (int nroCaja, [FromServices] ICobrosPagosService service) =>
            {
                // The :int route constraint only rejects non-numbers. This range check keeps the
                // value within 1..32767 so the cast to short below cannot wrap. For example, 40000
                // would become -25536 and 0 would pass as box 0.
                if (nroCaja is < 1 or > short.MaxValue)
                    return Results.BadRequest("Número de caja inválido.");
                var turno = await service.ObtenerTurnoCajaAbiertaAsync((short)nroCaja);
                return Results.Ok(turno);
            });

        app.MapGet("/cobrospagos/cuenta-info/{cuenta:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (int cuenta, [FromServices] IComprobantesNoContablesService noConService,
                [FromServices] IAlcanceCuentaService alcanceCuenta) =>
            {
                // The || short-circuits, so a non-positive account never reaches the scope lookup.
                // A missing account and an account outside the caller's scope both give the same
                // 404, so the reply does not reveal which case applies.
                if (cuenta <= 0 || !await alcanceCuenta.PuedeVerCuentaAsync(cuenta)) return Results.NotFound();
                var info = await noConService.ObtenerCuentaInfoNoConAsync(cuenta);
                return info != null ? Results.Ok(info) : Results.NotFound();
            });

        // Carga un comprobante ya grabado (cabecera + cuerpos + líneas) para verlo/editarlo.
        app.MapGet("/cobrospagos/grabado/{compro}/{asiento:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (string compro, int asiento, [FromServices] ICobrosPagosService service,
                [FromServices] IAlcanceCuentaService alcanceCuenta) =>
        {
            // Only the entry number is checked here. The compro text goes to the service as
            // received.
            if (asiento <= 0) return Results.BadRequest("Asiento inválido.");
            // Visibility can only be checked after loading, because the account comes from the
            // stored voucher rather than from the request.
            var response = await service.ObtenerComprobanteGrabadoAsync(compro, asiento);
            // Visibilidad por cuenta: si la cuenta del comprobante no está en la
            // cartera del usuario se responde 403.
            if (response.Success && response.Datos != null &&
                !await alcanceCuenta.PuedeVerCuentaAsync(response.Datos.Cuenta))
            {
                // Results.Json with an explicit 403 keeps the body in the same
                // CobPagGrabadoResponseDTO shape the client gets on success, instead of an empty
                // Forbid challenge.
                return Results.Json(new CobPagGrabadoResponseDTO
                {
                    Success = false,
                    Error = new ErrorModelDTO
                    {
                        Detail = "Ese comprobante es de una cuenta que no está en tu cartera.",
                        StatusCode = StatusCodes.Status403Forbidden
                    }
                }, statusCode: StatusCodes.Status403Forbidden);
            }
            // A failure uses the status the service put in Error.StatusCode, falling back to 400
            // when Error is null.
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
        });

        app.MapGet("/cobrospagos/tasa/{moneda:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async (int moneda, DateTime? fecha, [FromServices] IComprobantesNoContablesService noCon) =>
        {
            // This uses the same 1..32767 rule as the box number, so the cast to short is exact. A
            // missing fecha means today, and .Date drops any time part, so the rate is always
            // asked for midnight of the chosen day.
            if (moneda is < 1 or > short.MaxValue)
                return Results.BadRequest("Moneda inválida.");
            return Results.Ok(await noCon.ObtenerTasaMonedaNoConAsync((short)moneda, (fecha ?? DateTime.Today).Date));
        });

        // Liquidación de cobro: comprobantes pendientes de una cuenta por caja.
        app.MapGet("/cobrospagos/aplicaciones", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromQuery] string? codigo, [FromQuery] int cuenta, [FromQuery] short? sucursal,
                [FromQuery] DateTime? fecha, [FromServices] ICobrosPagosService service,
                [FromServices] IAlcanceCuentaService alcanceCuenta) =>
        {
            // Checks run cheapest first: code, then account number, then the scope lookup. Out of
            // scope gives Forbid, which lets the Bearer handler answer 403 with no body, unlike
            // the 404 from cuenta-info.
            if (string.IsNullOrWhiteSpace(codigo)) return Results.BadRequest("Código de comprobante requerido.");
            if (cuenta <= 0) return Results.BadRequest("Cuenta inválida.");
            if (!await alcanceCuenta.PuedeVerCuentaAsync(cuenta)) return Results.Forbid();
            // A missing sucursal is sent as 0, while fecha stays nullable and reaches the service
            // as null when absent.
            return Results.Ok(await service.ObtenerComprobantesPendientesAsync(codigo, cuenta, sucursal ?? 0, fecha));
        });

        // An absent caja defaults to 0 and an absent presupuesto defaults to false before reaching
        // the service.
        app.MapGet("/cobrospagos/cheques-cartera", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromQuery] short? caja, [FromQuery] bool? presupuesto, [FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerChequesCarteraAsync(caja ?? 0, presupuesto ?? false)));

        // ABM de pagos: catálogos para la grilla de medios de pago y el popup de cheques.
        app.MapGet("/cobrospagos/chequeras", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerChequerasAsync()));

        app.MapGet("/cobrospagos/tarjetas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerTarjetasAsync()));

        app.MapGet("/cobrospagos/tipos-pago", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerTiposPagoAsync()));

        app.MapGet("/cobrospagos/cuentas-descuento", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerCuentasDescuentoAsync()));

        app.MapGet("/cobrospagos/cuentas-imputables", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerCuentasImputablesAsync()));

        app.MapGet("/cobrospagos/centros-costo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerCentrosCostoAsync()));

        // An absent turno is sent as 0.
        app.MapGet("/cobrospagos/cupones-cartera", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromQuery] int? turno, [FromServices] ICobrosPagosService service) =>
                Results.Ok(await service.ObtenerCuponesCarteraAsync(turno ?? 0)));

        // Preview de retenciones aplicables: exención/agente de cada régimen
        // contra los comprobantes aplicados y el monto del comprobante.
        app.MapPost("/cobrospagos/retenciones-calcular", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromBody] RetencionCalculoRequestDTO dto, [FromServices] ICobrosPagosService service) =>
        {
            // Only the voucher code is checked here; everything else in the request is left to
            // CalcularRetencionesAsync. Failures are mapped as in grabar: 400 with just the Error
            // object.
            if (string.IsNullOrWhiteSpace(dto.CodigoComprobante))
                return Results.BadRequest("Código de comprobante requerido.");
            var resp = await service.CalcularRetencionesAsync(dto);
            return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp.Error);
        });

        // Reglas de descuento por cobranza de la cuenta (pestaña de Descuentos).
        app.MapGet("/cobrospagos/dtos-cobranzas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromQuery] int cuenta, [FromServices] ICobrosPagosService service,
                [FromServices] IAlcanceCuentaService alcanceCuenta) =>
        {
            // The same order as aplicaciones applies: a bad number gives 400, an account out of
            // scope gives Forbid, and only then is the service asked for the account's
            // collection-discount rules.
            if (cuenta <= 0) return Results.BadRequest("Cuenta inválida.");
            if (!await alcanceCuenta.PuedeVerCuentaAsync(cuenta)) return Results.Forbid();
            return Results.Ok(await service.ObtenerReglasDtoCobranzasAsync(cuenta));
        });
    }
}
