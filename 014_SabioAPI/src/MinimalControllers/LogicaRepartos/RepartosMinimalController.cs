/*
 * Registers the delivery-route (reparto) endpoints, each requiring a Bearer token with the Interno
 * role. Every handler first asks ApiUseCaseAuthorization for a permission result and returns it
 * unchanged when it is non-null. Only when that result is null does it call the repartos or
 * pending-remitos service. Listing, reading, creating and confirming use the context-based check,
 * while delete, edit and state change each demand a named declared use case. Service responses
 * become 200 with the whole response when Success is true, or 400 with only its Error otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Repartos;

namespace SabioAPI.MinimalControllers.LogicaRepartos;

public static class RepartosMinimalController
{
    public static void Map(WebApplication app)
    {
        // [AsParameters] binds the FiltrosRepartosDTO properties individually from the request,
        // here the query string of a GET.
        app.MapGet("/reparto/cabeceras", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, [AsParameters] FiltrosRepartosDTO filtros, IRepartosService repartosService) =>
        {
            // A non-null authResult is a ready-made denial response that is returned as is; null
            // means the caller may go on.
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            var response = await repartosService.ObtenerCabeceraRepartosAsync(filtros);
            // On failure only response.Error goes into the 400 body, while success returns the
            // whole response object.
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // Same flow as cabeceras, but it goes to IRemitosPendientesService with its own filter
        // DTO.
        app.MapGet("/reparto/remitos-pendientes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, [AsParameters] FiltrosRemitosPendientesDTO filtros, IRemitosPendientesService remitosPendientesService) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            var response = await remitosPendientesService.ObtenerRemitosPendientesAsync(filtros);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // Creation checks only the context permission, unlike edit and delete, which require a
        // declared use case.
        app.MapPost("/reparto", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, [FromBody] CrearRepartoRequestDTO request, IRepartosService repartosService) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            var response = await repartosService.CrearRepartoAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // The :int constraint means a non-numeric segment doesn't match this route, so the request
        // never reaches the handler.
        app.MapDelete("/reparto/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, int numero, IRepartosService repartosService) =>
        {
            // Deleting requires the declared use case "ELIMREPART"; the second string is the
            // description passed along with it.
            var authResult = await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "ELIMREPART", "API eliminar reparto");
            if (authResult is not null) return authResult;
            var response = await repartosService.EliminarRepartoAsync(numero);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // "/reparto/mis-entregas" can't collide with this route because "mis-entregas" fails the
        // :int constraint.
        app.MapGet("/reparto/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, int numero, IRepartosService repartosService) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            var response = await repartosService.ObtenerRepartoAsync(numero);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // A full update takes the number from the route and the changes from the body, under the
        // use case "EDITREPART".
        app.MapPut("/reparto/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, int numero, [FromBody] ActualizarRepartoRequestDTO request, IRepartosService repartosService) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "EDITREPART", "API editar reparto");
            if (authResult is not null) return authResult;
            var response = await repartosService.ActualizarRepartoAsync(numero, request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // State changes have their own sub-route and their own use case, "MODIREPART", apart from
        // the general edit.
        app.MapPut("/reparto/{numero:int}/estado", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, int numero, [FromBody] ActualizarEstadoRepartoRequestDTO request, IRepartosService repartosService) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireDeclaredUsecasePermissionAsync(
                httpContext, sistemaConfig, "MODIREPART", "API modificar estado reparto");
            if (authResult is not null) return authResult;
            var response = await repartosService.ActualizarEstadoRepartoAsync(numero, request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // The handler passes no user, number or filter; ObtenerMisEntregasAsync is called with no
        // arguments.
        app.MapGet("/reparto/mis-entregas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IRepartosService repartosService) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            var response = await repartosService.ObtenerMisEntregasAsync();
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });

        // Confirming a delivery uses the context-based check rather than a declared use case, even
        // though it changes data.
        app.MapPost("/reparto/confirmar-entrega", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext httpContext, ISistemaConfigService sistemaConfig, [FromBody] ConfirmarEntregaRequestDTO request, IRepartosService repartosService) =>
        {
            var authResult = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
            if (authResult is not null) return authResult;
            var response = await repartosService.ConfirmarEntregaAsync(request);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
        });
    }
}
