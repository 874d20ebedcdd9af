/*
 * Registers the costing module's HTTP routes on the web application. Every handler follows the
 * same path. First, the endpoint's Bearer and "Interno" attribute decides who may enter. Next, the
 * handler awaits a check from ApiUseCaseAuthorization and returns that result as is when it is
 * non-null. Only when the check passes does it call the injected module service and hand the
 * service's response to FaenasComunesMinimalController.Responder. GET handlers build filter DTOs
 * from optional query values with fixed fallbacks, while POST and DELETE handlers pass the body or
 * route value through unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;

namespace SabioAPI.MinimalControllers.Faenas;

/// <summary>
/// Endpoints del Módulo de Costeo. Todos los endpoints son
/// internos (policy "Bearer + role Interno") y exigen el contexto de caso de uso.
/// </summary>
public static class FaenasCosteoMinimalController
{
    /// <summary>
    /// Routes exist only once this has run against the application, so it has to be called during
    /// startup before requests for these paths arrive.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Two layers guard each route: the attribute turns away callers without a Bearer token in
        // the "Interno" role before the lambda runs, and the in-handler check then adds the
        // use-case context requirement.
        app.MapGet("/faenas/costeo/panel", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasPanelService service, DateTime? desde, DateTime? hasta, string? estado, int? top) =>
        {
            // A non-null result is already a complete rejection response, so it is returned
            // directly instead of being wrapped by Responder.
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            // Returning before the service call means the panel query never runs for a caller who
            // lacks the use-case context.
            if (authResult is not null) return authResult;
            // The comparison on the nullable top is lifted, so null > 0 is false: a missing top, 0
            // or -5 all become 20, while top=7 stays 7. The dates and estado go through untouched,
            // with no check that desde precedes hasta.
            var response = await service.ObtenerAsync(new FaenasPanelFiltrosDTO
            {
                FechaDesde = desde, FechaHasta = hasta, Estado = estado, Top = top > 0 ? top.Value : 20
            });
            // Every route here ends in this same helper, so all of them turn service outcomes into
            // HTTP results the same way.
            return FaenasComunesMinimalController.Responder(response);
        });

        // ---- Romaneo ----
        app.MapGet("/faenas/costeo/romaneo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasRomaneoService service,
            int faena, string? busqueda, int? pagina, int? registros) =>
        {
            // Same order as every handler here: permission first, and the service only when the
            // check yields null.
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // Paging uses two different rules. pagina needs to be above zero, so pagina=0 or a
            // missing value becomes 1. registros uses >= 0, so registros=0 reaches the service as
            // 0, and only null or a negative value such as -1 becomes 50. faena is a non-nullable
            // int, so minimal API binding treats it as required.
            var response = await service.ObtenerAsync(new FaenaRomaneoFiltrosDTO
            {
                Faena = faena, Busqueda = busqueda,
                Pagina = pagina > 0 ? pagina.Value : 1, RegistrosPorPagina = registros >= 0 ? registros.Value : 50
            });
            return FaenasComunesMinimalController.Responder(response);
        });

        // The header body goes to GuardarCabeceraAsync exactly as bound; any validation of its
        // fields is left to the service.
        app.MapPost("/faenas/costeo/romaneo/faena", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasRomaneoService service, [FromBody] FaenaCabeceraGuardarRequestDTO request) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // The save is awaited inside the Responder argument, so it only starts after the
            // permission check above has returned null.
            return FaenasComunesMinimalController.Responder(await service.GuardarCabeceraAsync(request));
        });

        // The three romaneo POST routes share one service and the same generic check; they differ
        // only in which Guardar method receives the body.
        app.MapPost("/faenas/costeo/romaneo/tropa", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasRomaneoService service, [FromBody] FaenaTropaGuardarRequestDTO request) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            return FaenasComunesMinimalController.Responder(await service.GuardarTropaAsync(request));
        });

        // Saves the medias body through GuardarMediasAsync with the same check-then-save order as
        // the header and tropa routes.
        app.MapPost("/faenas/costeo/romaneo/medias", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasRomaneoService service, [FromBody] FaenaMediasGuardarRequestDTO request) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            return FaenasComunesMinimalController.Responder(await service.GuardarMediasAsync(request));
        });

        // ---- Trozado ----
        app.MapGet("/faenas/costeo/trozado", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasTrozadoService service,
            int faena, decimal? umbral, bool excedidas, int? pagina, int? registros) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // umbral follows the same above-zero rule: 0 or -1.5 becomes 3m, while 2.5 is kept.
            // excedidas is a non-nullable bool, so binding requires it in the query. Paging
            // repeats the romaneo fallbacks, including a registros of 0 passed through as 0.
            var response = await service.ObtenerAsync(new FaenaTrozadoFiltrosDTO
            {
                Faena = faena, UmbralMerma = umbral > 0 ? umbral.Value : 3m, SoloExcedidas = excedidas,
                Pagina = pagina > 0 ? pagina.Value : 1, RegistrosPorPagina = registros >= 0 ? registros.Value : 50
            });
            return FaenasComunesMinimalController.Responder(response);
        });

        // This shares its path with the GET above but maps to the trozado save, so the HTTP verb
        // alone picks between reading and writing.
        app.MapPost("/faenas/costeo/trozado", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasTrozadoService service, [FromBody] FaenaTrozadoGuardarRequestDTO request) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            return FaenasComunesMinimalController.Responder(await service.GuardarAsync(request));
        });

        // ---- Desposte ----
        app.MapGet("/faenas/costeo/desposte", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasDesposteService service, int faena) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // Unlike romaneo and trozado, desposte builds no filter DTO; the raw faena number is
            // the only input to the service.
            return FaenasComunesMinimalController.Responder(await service.ObtenerAsync(faena));
        });

        app.MapPost("/faenas/costeo/desposte", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasDesposteService service, [FromBody] FaenaDesposteGuardarRequestDTO request) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            return FaenasComunesMinimalController.Responder(await service.GuardarAsync(request));
        });

        // ---- Resumen de costo + snapshot por faena ----
        app.MapGet("/faenas/costeo/resumen", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasCosteoService service, int faena) =>
        {
            // Reading the summary needs only the generic context check, while freezing it in the
            // snapshot route below requires a declared use case.
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            return FaenasComunesMinimalController.Responder(await service.ObtenerResumenAsync(faena));
        });

        app.MapPost("/faenas/costeo/resumen/snapshot", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasCosteoService service, [FromBody] FaenaResumenSnapshotRequestDTO request) =>
        {
            // ⭐ acción de cierre: vigilada por el registro de cierre — usecase
            // declarado ("Faenas: congelar el resumen de costos", BRIBUSRAMFAE aparte).
            var authResult = await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "FAECIEFAE", "Faenas: congelar el resumen de costos");
            // A rejection from the declared check stops the request before GenerarSnapshotAsync
            // runs, so no snapshot is generated for a caller without that use case.
            if (authResult is not null) return authResult;
            return FaenasComunesMinimalController.Responder(await service.GenerarSnapshotAsync(request));
        });

        // ---- Análisis de costo ----
        app.MapGet("/faenas/costeo/analisis", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasCosteoService service,
            DateTime? desde, DateTime? hasta, int faena) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // The analysis filter has no fallbacks: omitted dates reach the service as null, and
            // faena is required by binding.
            var response = await service.ObtenerAnalisisAsync(new FaenaAnalisisFiltrosDTO
            {
                FechaDesde = desde, FechaHasta = hasta, Faena = faena
            });
            return FaenasComunesMinimalController.Responder(response);
        });

        // ---- Logística: distribución de costos ----
        app.MapGet("/faenas/costeo/logistica", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasLogisticaService service, int faena) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // The logistics read goes through the generic check; only confirming a plan in the
            // POST below can require the declared use case.
            return FaenasComunesMinimalController.Responder(await service.ObtenerAsync(faena));
        });

        // Which check runs depends on the Confirmar flag in the bound body. With true, the
        // declared FAECONDIS check applies; with false, the generic check applies. For example, a
        // caller who has the context but not that use case can save with Confirmar=false and is
        // rejected with Confirmar=true.
        app.MapPost("/faenas/costeo/logistica", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasLogisticaService service, [FromBody] LogisticaGuardarRequestDTO request) =>
        {
            // ⭐ acción de cierre: vigilada por el registro de cierre — usecase
            // declarado ("Faenas: confirmar el plan de distribución", BRIBUSRAMFAE aparte).
            var authResult = request.Confirmar
                ? await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                    httpContext, sistemaConfig, "FAECONDIS", "Faenas: confirmar el plan de distribución")
                : await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // The same request object that chose the check is the one saved, so the check and the
            // save always see the same Confirmar value.
            return FaenasComunesMinimalController.Responder(await service.GuardarAsync(request));
        });

        // ---- Simulación de escenarios comercial, superficie liviana ----
        app.MapGet("/faenas/costeo/simulacion", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSimulacionService service) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // The simulation read takes no query values; whatever it returns is decided entirely
            // by the service.
            return FaenasComunesMinimalController.Responder(await service.ObtenerAsync());
        });

        // Calculation has its own sub-path. A POST to the base simulation path goes to the save
        // handler instead, so the two must not be confused when calling.
        app.MapPost("/faenas/costeo/simulacion/calcular", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSimulacionService service,
            [FromBody] SimulacionCalcularRequestDTO request) =>
        {
            // Calcular es de solo lectura, pero igual exige el contexto de caso de uso.
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            return FaenasComunesMinimalController.Responder(await service.CalcularAsync(request));
        });

        app.MapPost("/faenas/costeo/simulacion", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasSimulacionService service, [FromBody] SimulacionGuardarRequestDTO request) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // Saving a scenario uses the generic check, the same as calculating one.
            return FaenasComunesMinimalController.Responder(await service.GuardarAsync(request));
        });

        // ---- Facturación y auditoría de costos, superficie liviana ----
        app.MapGet("/faenas/costeo/auditoria", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasAuditoriaService service, int faena) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // The audit read takes only the faena number and passes it straight to the service.
            return FaenasComunesMinimalController.Responder(await service.ObtenerAsync(faena));
        });

        app.MapPost("/faenas/costeo/auditoria/factura", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasAuditoriaService service, [FromBody] FacturaGuardarRequestDTO request) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            // Recording a factura needs only the generic check, while removing one in the route
            // below needs the declared FAEELIFAC use case.
            return FaenasComunesMinimalController.Responder(await service.GuardarFacturaAsync(request));
        });

        // The {numero:int} constraint means a non-integer segment never matches this route, so the
        // handler only ever receives a parsed int.
        app.MapDelete("/faenas/costeo/auditoria/factura/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFaenasAuditoriaService service, int numero) =>
        {
            // ⭐ acción irreversible de la auditoría de costos: vigilada por el
            // registro de cierre — usecase declarado ("Faenas: eliminar
            // una factura de la auditoría", BRIBUSRAMFAE aparte).
            var authResult = await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "FAEELIFAC", "Faenas: eliminar una factura de la auditoría");
            if (authResult is not null) return authResult;
            // The deletion runs only after the declared check returned null; the number from the
            // route is passed unchanged to EliminarFacturaAsync.
            return FaenasComunesMinimalController.Responder(await service.EliminarFacturaAsync(numero));
        });
    }
}
