/*
 * Registers the Contabilidad HTTP routes on the application as minimal-API endpoints: lookups and
 * cuentas search, mayor, balance, retenciones, percepciones, librodiario, libroiva and
 * cierreejercicio queries, printing of each report, and the asientos create, read, update, delete,
 * reversar and presupuesto routes. Each handler binds its body, query or route values plus an
 * injected service, awaits the service and turns the result into an HTTP response. Most handlers
 * share one mapping: a result with Success true becomes 200, otherwise the same object is sent as
 * JSON with 400 (404 when reading a single asiento). The first three routes skip that check and
 * always answer 200. Every route requires the Bearer scheme, and all but the client libroiva print
 * demand the Interno role; only cierreejercicio/procesar adds a use-case permission gate before
 * calling its service.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Contabilidad;
using SabioAPI.Services.Domain;

namespace SabioAPI.MinimalControllers;

/// <summary>Endpoints mínimos de Contabilidad.</summary>
public static class ContabilidadMinimalController
{
    /// <summary>
    /// Only adds route registrations to app; nothing runs until a request matches a pattern.
    /// Calling it more than once would register each pattern again and make matches ambiguous.
    /// Services are resolved per request through [FromServices], so every interface used here has
    /// to be registered in the container.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // --- Consultas rápidas (lookups y POST filtros) ---
        app.MapGet("/contabilidad/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            [FromServices] IContabilidadConsultasService service) =>
        {
            // No Success check here: whatever the service returns goes out with 200, so a failure
            // can only show up as an exception or inside the payload itself.
            var lookups = await service.ObtenerLookupsAsync();
            return Results.Ok(lookups);
        });

        // All query parameters are optional, so a bare GET still binds. For example, GET
        // /contabilidad/cuentas?texto=caja reaches the service as ("caja", false, 50).
        app.MapGet("/contabilidad/cuentas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            string? texto,
            bool? soloImputables,
            int? top,
            [FromServices] IContabilidadConsultasService service) =>
        {
            // The ?? operators replace only null, so an explicit top=0 or a negative top is passed
            // through as given, not reset to 50.
            var cuentas = await service.BuscarCuentasAsync(texto, soloImputables ?? false, top ?? 50);
            return Results.Ok(cuentas);
        });

        // Like lookups, this returns 200 with whatever the service gives back, without inspecting
        // it.
        app.MapGet("/contabilidad/configuracion", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            [FromServices] IContabilidadConsultasService service) =>
        {
            var config = await service.ObtenerConfiguracionPantallaAsync();
            return Results.Ok(config);
        });

        // Body-bound POST routes like this need a JSON body that deserializes into the DTO; an
        // empty or unparsable body is rejected by the framework with 400 before the handler runs.
        app.MapPost(
            "/contabilidad/mayor/consultar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] MayorFiltrosDTO filtros,
                [FromServices] IContabilidadConsultasService service) =>
            {
                var r = await service.ConsultarMayorAsync(filtros);
                // Both branches serialize the same result object, so callers always read one
                // envelope shape and tell outcomes apart by status code and Success.
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/balance/consultar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] BalanceFiltrosDTO filtros,
                [FromServices] IContabilidadConsultasService service) =>
            {
                var r = await service.ConsultarBalanceAsync(filtros);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // The two lookup routes for retenciones and percepciones differ in input: this one takes
        // none, while the percepciones one requires tipo.
        app.MapGet(
            "/contabilidad/retenciones/lookups",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromServices] IRetencionesConsultaService service) =>
            {
                var l = await service.ObtenerLookupsAsync();
                // Unlike the first lookups route, this one checks Success, so a failed retenciones
                // lookup answers 400 rather than 200.
                return l.Success ? Results.Ok(l) : Results.Json(l, statusCode: 400);
            });

        // tipo is a non-nullable short, so it is required: omitting it or sending a value outside
        // the short range fails binding with 400 and the service is never called.
        app.MapGet(
            "/contabilidad/percepciones/lookups",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromQuery] short tipo,
                [FromServices] IPercepcionesConsultaService service) =>
            {
                var l = await service.ObtenerLookupsAsync(tipo);
                return l.Success ? Results.Ok(l) : Results.Json(l, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/retenciones/consultar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] RetencionesFiltrosDTO filtros,
                [FromServices] IRetencionesConsultaService service) =>
            {
                var r = await service.ConsultarAsync(filtros);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/percepciones/consultar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] PercepcionesFiltrosDTO filtros,
                [FromServices] IPercepcionesConsultaService service) =>
            {
                var r = await service.ConsultarAsync(filtros);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/librodiario/consultar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] LibroDiarioFiltrosDTO filtros,
                [FromServices] ILibroDiarioService service) =>
            {
                var r = await service.ConsultarAsync(filtros);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // Reading the cierreejercicio configuration needs only the Bearer/Interno attribute; the
        // extra gate applies to procesar alone.
        app.MapGet(
            "/contabilidad/cierreejercicio/config",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromServices] ICierreEjercicioService service) =>
            {
                var r = await service.ObtenerConfigAsync();
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // The only route with a two-stage check: the Bearer/Interno attribute first, then the
        // use-case permission below, evaluated from the request context and the system
        // configuration service.
        app.MapPost(
            "/contabilidad/cierreejercicio/procesar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                HttpContext httpContext,
                [FromBody] CierreEjercicioRequestDTO request,
                [FromServices] SabioAPI.Services.ISistemaConfigService sistemaConfig,
                [FromServices] ICierreEjercicioService service) =>
            {
                // A non-null gate is a ready-made rejection response; returning it as is keeps
                // ProcesarAsync from running, so the closing process never starts without that
                // permission.
                var gate = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                if (gate is not null)
                    return gate;
                // Reached only when the gate returned null, meaning the use-case permission
                // passed.
                var r = await service.ProcesarAsync(request);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapGet(
            "/contabilidad/libroiva/config",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromServices] ILibroIvaService service) =>
            {
                var r = await service.ObtenerConfigAsync();
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/libroiva/consultar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] LibroIvaFiltrosDTO filtros,
                [FromServices] ILibroIvaService service) =>
            {
                var r = await service.ConsultarAsync(filtros);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // resumen takes its own LibroIvaResumenFiltrosDTO, the same type that resumen/imprimir
        // expects, not the LibroIvaFiltrosDTO used by consultar.
        app.MapPost(
            "/contabilidad/libroiva/resumen",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] LibroIvaResumenFiltrosDTO filtros,
                [FromServices] ILibroIvaService service) =>
            {
                var r = await service.ConsultarResumenAsync(filtros);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // cerrar is a state-changing POST guarded by the Bearer/Interno attribute alone, without
        // the use-case gate applied to cierreejercicio/procesar.
        app.MapPost(
            "/contabilidad/libroiva/cerrar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] LibroIvaCierreRequestDTO request,
                [FromServices] ILibroIvaService service) =>
            {
                var r = await service.CerrarAsync(request);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // Every print route defaults an absent formato to "pdf"; any value supplied in the query
        // is passed on unchanged, leaving its handling to the service.
        app.MapPost(
            "/contabilidad/libroiva/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] LibroIvaFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirLibroIvaAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // The one route open to the Cliente role instead of Interno; it accepts the same
        // LibroIvaFiltrosDTO as the internal libroiva routes but calls a separate service method.
        app.MapPost(
            "/contabilidad/libroiva/cliente/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Cliente")] async (
                [FromBody] LibroIvaFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                // The handler passes the filters through as received, so which rows the caller
                // gets is decided entirely inside ImprimirIvaVentasDelClienteAsync.
                var r = await service.ImprimirIvaVentasDelClienteAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/libroiva/resumen/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] LibroIvaResumenFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirResumenIvaAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/librodiario/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] LibroDiarioFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirLibroDiarioAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/percepciones/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] PercepcionesFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirPercepcionesAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/retenciones/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] RetencionesFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirRetencionesAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/asientos/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] AsientosConsultaFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirAsientosAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/balance/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] BalanceFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirBalanceAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPost(
            "/contabilidad/mayor/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] MayorFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirMayorAsync(filtros, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // Unlike the other print routes this POST has no body: filtro and formato both come from
        // the query string, and filtro may reach the service as null.
        app.MapPost(
            "/contabilidad/plancuentas/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromQuery] string? filtro,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirPlanCuentasAsync(filtro, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // A GET print route keyed by the route segment; the :int constraint means a non-numeric
        // value such as /contabilidad/asientos/abc/imprimir matches no route and yields 404 before
        // the handler runs.
        app.MapGet(
            "/contabilidad/asientos/{numero:int}/imprimir",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                int numero,
                [FromQuery] string? formato,
                [FromServices] IImpresionContabilidadService service) =>
            {
                var r = await service.ImprimirDetalleAsientoAsync(numero, formato ?? "pdf");
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // --- Asientos (POST/GET/PUT/DELETE) ---
        app.MapPost(
            "/contabilidad/asientos/consultar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] AsientosConsultaFiltrosDTO filtros,
                [FromServices] IContabilidadConsultasService service) =>
            {
                // Failed queries come back as 400 with the result object, same as the other
                // consultar routes.
                var r = await service.ConsultarAsientosAsync(filtros);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // Shares its pattern with the DELETE below; only the HTTP method separates reading an
        // asiento from deleting it.
        app.MapGet(
            "/contabilidad/asientos/{numero:int}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                int numero,
                [FromServices] IContabilidadConsultasService service) =>
            {
                var r = await service.ObtenerAsientoAsync(numero);
                // The only handler that maps failure to 404, treating an unsuccessful read of
                // numero as not found; every other failure path here uses 400.
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 404);
            });

        app.MapPost(
            "/contabilidad/asientos/grabar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] AsientoGrabarRequestDTO request,
                [FromServices] IContabilidadConsultasService service) =>
            {
                // grabar creates from the body alone; no route value is involved, unlike the
                // numero-based routes below.
                var r = await service.GrabarAsientoAsync(request);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        app.MapPut(
            "/contabilidad/asientos/modificar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                [FromBody] AsientoModificarRequestDTO request,
                [FromServices] IContabilidadConsultasService service) =>
            {
                var r = await service.ModificarAsientoAsync(request);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // Same pattern as the GET above, but any unsuccessful result, including one for an unknown
        // numero, comes back as 400 rather than the GET's 404.
        app.MapDelete(
            "/contabilidad/asientos/{numero:int}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                int numero,
                [FromServices] IContabilidadConsultasService service) =>
            {
                var r = await service.EliminarAsientoAsync(numero);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // reversar is a POST on a sub-path of the asiento; only numero is sent, so the service
        // alone decides how the reversal is built.
        app.MapPost(
            "/contabilidad/asientos/{numero:int}/reversar",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                int numero,
                [FromServices] IContabilidadConsultasService service) =>
            {
                var r = await service.ReversarAsientoAsync(numero);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });

        // A PUT with no body: numero from the route is the only input handed to
        // CambiarPresupuestoAsync.
        app.MapPut(
            "/contabilidad/asientos/{numero:int}/presupuesto",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
                int numero,
                [FromServices] IContabilidadConsultasService service) =>
            {
                var r = await service.CambiarPresupuestoAsync(numero);
                return r.Success ? Results.Ok(r) : Results.Json(r, statusCode: 400);
            });
    }
}
