/*
 * Exposes HTTP endpoints under /faenas/gestion for loads (cargas), their results, and desposte
 * types, each delegating to IFaenasGestionHaciendaService. Every endpoint first needs Bearer
 * authentication with the "Interno" role, then a second check through ApiUseCaseAuthorization.
 * Reads use RequireUseCaseContextPermissionAsync, while saves and deletes use
 * RequireFaenasGrabarAsync. A non-null guard result is returned as the response and the service is
 * never called. Otherwise the service result goes through FaenasComunesMinimalController.Responder
 * to become the HTTP response.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Costeo;
using SabioAPI.Services;
using SabioAPI.Services.Faenas;
using System.Security.Claims;

namespace SabioAPI.MinimalControllers.Faenas;

public static class FaenasGestionMinimalController
{
    /// <summary>
    /// Routes exist only after this is called on the application during startup; the handlers keep
    /// no state of their own beyond the services injected per request.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // All four query parameters are optional; an omitted one binds as null and is copied into
        // the filter as is, so the service decides what a missing date range, tropa or proveedor
        // means.
        app.MapGet("/faenas/gestion/cargas", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service,
            DateTime? desde,
            DateTime? hasta,
            string? tropa,
            string? proveedor) =>
        {
            // This guard pattern repeats in every handler: the helper returns a ready-made result
            // when access is refused and null when the request may proceed, so the check must stay
            // before the service call.
            var guard = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            var response = await service.ListarAsync(new FaenasGestionFiltrosDTO
            {
                FechaDesde = desde,
                FechaHasta = hasta,
                Tropa = tropa,
                Proveedor = proveedor
            });

            return FaenasComunesMinimalController.Responder(response);
        });

        // numero comes from the query string and is a non-nullable int, so minimal API binding
        // rejects a missing or non-numeric value with 400 before this handler runs.
        app.MapGet("/faenas/gestion/carga", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service,
            int numero) =>
        {
            var guard = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            return FaenasComunesMinimalController.Responder(await service.ObtenerAsync(numero));
        });

        // Takes the same load number as GET /carga but returns the service's results for that load
        // rather than the load itself.
        app.MapGet("/faenas/gestion/resultados", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service,
            int numero) =>
        {
            var guard = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            return FaenasComunesMinimalController.Responder(await service.ObtenerResultadosAsync(numero));
        });

        // Whether the posted body creates or replaces a load is decided by GuardarAsync; this
        // handler only binds the JSON body and applies the write permission.
        app.MapPost("/faenas/gestion/carga", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service,
            [FromBody] HaciendaCargaGuardarRequestDTO request) =>
        {
            // Writes use the stricter RequireFaenasGrabarAsync check, so a caller who may read
            // loads can still be refused here.
            var guard = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            return FaenasComunesMinimalController.Responder(await service.GuardarAsync(request));
        });

        // The :int route constraint means a path such as /carga/abc matches no route here instead
        // of reaching the handler.
        app.MapDelete("/faenas/gestion/carga/{numero:int}", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service,
            int numero) =>
        {
            var guard = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            return FaenasComunesMinimalController.Responder(await service.EliminarAsync(numero));
        });

        app.MapGet("/faenas/gestion/tipos-desposte", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service) =>
        {
            var guard = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            return FaenasComunesMinimalController.Responder(await service.ListarTiposDesposteAsync());
        });

        // As with loads, saving and deleting desposte types needs write permission, while listing
        // them at GET needs only the context permission.
        app.MapPost("/faenas/gestion/tipos-desposte", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service,
            [FromBody] HaciendaTipoDesposteDTO request) =>
        {
            var guard = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            return FaenasComunesMinimalController.Responder(await service.GuardarTipoDesposteAsync(request));
        });

        // Desposte types are removed by id from the path, whereas loads are removed by numero.
        app.MapDelete("/faenas/gestion/tipos-desposte/{id:int}", [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async (
            HttpContext httpContext,
            ISistemaConfigService sistemaConfig,
            IFaenasGestionHaciendaService service,
            int id) =>
        {
            var guard = await ApiUseCaseAuthorization.RequireFaenasGrabarAsync(httpContext, sistemaConfig);
            if (guard != null) return guard;

            return FaenasComunesMinimalController.Responder(await service.EliminarTipoDesposteAsync(id));
        });
    }
}
