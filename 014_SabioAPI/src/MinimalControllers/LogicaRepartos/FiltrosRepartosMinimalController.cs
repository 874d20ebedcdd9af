/*
 * Registers three GET endpoints that feed the Repartos filter catalogs: general filters, vehicles
 * for one transport and drivers for one transport. Each handler requires a Bearer token with the
 * Interno role. It then runs an extra use-case permission check, and only when that check passes
 * does it call the filters service and return its result as 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Repartos;

namespace SabioAPI.MinimalControllers.LogicaRepartos;

/// <summary>
/// Catálogos para filtros del frontend Repartos: filtros generales, vehículos y choferes por transporte.
/// </summary>
public static class FiltrosRepartosMinimalController
{
    /// <summary>
    /// Must be called once at startup on the built application so the three routes exist before
    /// requests arrive.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("filtros-repartos/get",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, IFiltrosRepartosService filtrosRepartosService) =>
            {
                // This check runs after the role-based Authorize attribute has let the request
                // through; any non-null result it gives is returned unchanged and the service is
                // never called.
                var authFailure = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                if (authFailure is not null)
                {
                    return authFailure;
                }

                var result = await filtrosRepartosService.ObtenerFiltrosRepartosAsync();
                return Results.Ok(result);
            });

        // The route has no placeholder, so transporteId is bound from the query string; a missing
        // or non-integer value fails binding before this body runs.
        app.MapGet("filtros-repartos/vehiculos-por-transporte",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, int transporteId,
                    IFiltrosRepartosService filtrosRepartosService) =>
            {
                var authFailure = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                if (authFailure is not null)
                {
                    return authFailure;
                }

                var result = await filtrosRepartosService.ObtenerVehiculosPorTransporteAsync(transporteId);
                return Results.Ok(result);
            });

        // Same flow as the vehicles route, but asks the service for drivers of the given
        // transport.
        app.MapGet("filtros-repartos/choferes-por-transporte",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext httpContext, ISistemaConfigService sistemaConfig, int transporteId,
                    IFiltrosRepartosService filtrosRepartosService) =>
            {
                var authFailure = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                if (authFailure is not null)
                {
                    return authFailure;
                }

                var result = await filtrosRepartosService.ObtenerChoferesPorTransporteAsync(transporteId);
                return Results.Ok(result);
            });
    }
}
