/*
 * Exposes the cash-desk (caja) operations of the treasury module as HTTP minimal-API endpoints,
 * each a thin adapter that binds the request, calls one method on ICajasService and turns the
 * service envelope into an HTTP result. No state is kept here: the service is resolved from
 * dependency injection on each request, and all business rules, validation and persistence live
 * behind that interface. Most endpoints answer 200 with the whole response envelope on success and
 * 400 with only its Error on failure. The report-printing endpoints instead go through
 * RespuestaDeReporte, which applies a slightly different failure test.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.MinimalControllers
{
    /// <summary>
    /// Módulo de "Gestión de Cajas" de Tesorería. Soporta el flujo del operador:
    /// estado de caja, apertura, cierre, reapertura, arqueo, traspasos y movimientos.
    /// </summary>
    public static class TesoreriaCajasMinimalController
    {
        /// <summary>
        /// Registers every route on the application's endpoint table; it has to run during startup,
        /// before the app starts serving, and the ICajasService implementation must be registered
        /// in the container or each request to these routes fails when the lambda parameter is
        /// resolved. Each route demands a JWT bearer token with the "Interno" role, so a caller
        /// without a token is rejected with 401 and one lacking the role with 403, before any
        /// lambda runs.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Takes no input beyond the service, so the result depends only on what the service
            // looks up for the current context.
            app.MapGet("/tesoreria/cajas/lookups",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromServices] ICajasService service) =>
                {
                    var response = await service.ObtenerLookupsAsync();
                    // On success the full envelope, including Success, is serialized into the 200
                    // body; on failure only the Error part reaches the client, so callers should
                    // read the 400 body as the error object itself.
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            // Permisos de la sesión.
            app.MapGet("/tesoreria/cajas/permisos",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromServices] ICajasService service) =>
                {
                    // No parameters are passed, so any per-session filtering has to come from the
                    // service's own access to the current user.
                    var response = await service.ObtenerPermisosAsync();
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            // Consulta del estado de caja de un día.
            app.MapPost("/tesoreria/cajas/consultar",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasTurnoFiltrosDTO filtros, [FromServices] ICajasService service) =>
                {
                    // The filter DTO is bound from the JSON body, which is why this read operation
                    // is a POST rather than a GET.
                    var response = await service.ConsultarAsync(filtros);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            // Consulta de saldos / movimientos del detalle.
            app.MapPost("/tesoreria/cajas/detalle",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasDetalleFiltrosDTO filtros, [FromServices] ICajasService service) =>
                {
                    // Same pattern as the day query, with a separate filter type for the balances
                    // and movements of the detail view.
                    var response = await service.ConsultarDetalleAsync(filtros);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/abrir",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasAbrirRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Opening, closing and reopening each forward their own request DTO unchanged;
                    // any check on the shift's current state is left to the service.
                    var response = await service.AbrirTurnoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/cerrar",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasCerrarRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Closing uses the same Ok/BadRequest mapping, so a refused close arrives as
                    // 400 carrying the service's Error.
                    var response = await service.CerrarTurnoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/reabrir",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasReabrirRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Reopening follows the same pass-through shape as opening and closing.
                    var response = await service.ReabrirTurnoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/arquear",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasArqueoRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // The count (arqueo) request is passed through as is; the HTTP layer adds
                    // nothing beyond authorization and body binding.
                    var response = await service.ArquearAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/traspaso-rapido",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasTraspasoRapidoRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Quick transfer: the whole transfer is described by the body, unlike the
                    // detailed flow, which first fetches selectable source movements.
                    var response = await service.TraspasoRapidoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            // Catálogo de movimientos origen para el traspaso detallado.
            app.MapGet("/tesoreria/cajas/origenes-traspaso/{nroTurno:int}",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async (int nroTurno, [FromQuery] bool? presup, [FromQuery] short? cajaDestino, [FromServices] ICajasService service) =>
                {
                    // The {nroTurno:int} constraint means a non-numeric segment does not match
                    // this route at all. Both query values are optional and collapse to defaults:
                    // for example ?presup=true with no cajaDestino calls the service with
                    // (nroTurno, true, 0), and omitting both sends (nroTurno, false, 0), so the
                    // service cannot tell "absent" from an explicit false or 0.
                    var response = await service.ConsultarOrigenesTraspasoAsync(nroTurno, presup.GetValueOrDefault(), cajaDestino.GetValueOrDefault());
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/traspaso-detallado",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasTraspasoDetalladoRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Detailed transfer submits the choice built from the origins catalog returned
                    // by the previous GET.
                    var response = await service.TraspasoDetalladoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/billetes/consultar",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasBilletesRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // The three banknote endpoints share CajasBilletesRequestDTO, so the same body
                    // shape is used to read, save and print the denomination breakdown.
                    var response = await service.ConsultarBilletesAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/billetes/grabar",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasBilletesRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Saving goes through the generic success mapping, not the report helper, even
                    // though its sibling below prints.
                    var response = await service.GrabarBilletesAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/billetes/imprimir",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasBilletesRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Banknote printing also uses the generic mapping, unlike the other print
                    // endpoints further down, which return a ReporteArchivoDTO and use
                    // RespuestaDeReporte.
                    var response = await service.ImprimirBilletesAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/imprimir",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasImprimirRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // The service returns a report file envelope, handed to the shared helper
                    // instead of the inline Success test.
                    var response = await service.ImprimirPlanillaAsync(request);
                    return RespuestaDeReporte(response);
                });

            app.MapPost("/tesoreria/cajas/imprimir-traspaso",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasImprimirTraspasoRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Transfer printing shares the report helper and therefore its failure rule.
                    var response = await service.ImprimirTraspasoAsync(request);
                    return RespuestaDeReporte(response);
                });

            app.MapPost("/tesoreria/cajas/imprimir-detalle",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasImprimirDetalleRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Detail printing likewise goes through the report helper.
                    var response = await service.ImprimirDetalleAsync(request);
                    return RespuestaDeReporte(response);
                });

            app.MapPost("/tesoreria/cajas/agregar-movimiento",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasAgregarMovimientoRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Adding a manual movement uses the generic mapping; the body carries
                    // everything the service needs.
                    var response = await service.AgregarMovimientoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/eliminar-movimiento",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasEliminarMovimientoRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Removal is a POST with a body rather than DELETE, so the identifying data
                    // travels in the request DTO.
                    var response = await service.EliminarMovimientoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/cobrar-masivo",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasCobrarMasivoRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Bulk collection sends one request for many items; whether it is
                    // all-or-nothing is decided by the service, and this layer reports only the
                    // overall Success.
                    var response = await service.CobrarMasivoAsync(request);
                    return response.Success
                        ? Results.Ok(response)
                        : Results.BadRequest(response.Error);
                });

            app.MapPost("/tesoreria/cajas/imprimir-exportacion",
                [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "Interno")]
                async ([FromBody] CajasImprimirExportacionRequestDTO request, [FromServices] ICajasService service) =>
                {
                    // Export printing is the fourth endpoint routed through the report helper.
                    var response = await service.ImprimirExportacionAsync(request);
                    return RespuestaDeReporte(response);
                });
        }

        /// <summary>
        /// Maps a report envelope to an HTTP result for the print endpoints that return
        /// ReporteArchivoDTO.
        /// </summary>
        private static IResult RespuestaDeReporte(ReporteArchivoDTO response)
        {
            // A 400 is returned only when both conditions hold: a failed response whose Error is
            // null is not caught here and falls through to a 200 carrying the full envelope with
            // Success false, so clients of these routes should also check Success in the body.
            if (!response.Success && response.Error != null)
            {
                return Results.BadRequest(response.Error);
            }

            // Reached on success or on failure without Error; the file data and flags go to the
            // client unchanged.
            return Results.Ok(response);
        }
    }
}
