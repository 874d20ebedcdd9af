/*
 * Registers HTTP endpoints under /liquidaciones that pass requests to ILiquidacionesService, using
 * the use-case context code as the first argument of every call. Each handler follows the same
 * order: the Bearer "Interno" role attribute, then ApiUseCaseAuthorization's permission check,
 * then the service call, then a mapping of the response's Success flag to 200 or 400. Map adds six
 * routes directly and calls MapLiquidar twice, once for "consig" and once for "noconsig", for four
 * more. Map should run once while the application is being set up.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Liquidaciones;
using QuataTia.DTOs.Liquidaciones;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.MinimalControllers
{
    /// <summary>
    /// Endpoints de liquidaciones y liquidaciones en consignación.
    /// </summary>
    public static class LiquidacionesMinimalController
    {
        /// <summary>
        /// Registers all the routes on the given app. The consultar, imprimir and
        /// previsualizar/grabar routes come in consig and noconsig pairs that differ only in DTO
        /// type and service method.
        /// </summary>
        public static void Map(WebApplication app)
        {
            app.MapGet("/liquidaciones/configuracion",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        // A non-null result means the permission check rejected the request. That
                        // result is returned unchanged, so the service is never called without a
                        // passing check.
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // The context code is read from the request only after the permission
                        // check has passed.
                        var resp = await service.ObtenerConfiguracionAsync(
                            UseCaseHeaderReader.GetUseCaseContextCode(httpContext));
                        // Both branches send the same response object as the body, so a client
                        // that gets a 400 still sees the service's failure details.
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });

            app.MapPost("/liquidaciones/consig/consultar",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromBody] LiquiConsigConsultaRequestDTO request,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // If the bound body is null, a default-constructed DTO is sent instead, so
                        // the service always receives an object.
                        var resp = await service.ConsultarConsigAsync(
                            UseCaseHeaderReader.GetUseCaseContextCode(httpContext),
                            request ?? new LiquiConsigConsultaRequestDTO());
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });

            app.MapPost("/liquidaciones/noconsig/consultar",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromBody] LiquiNoConsigConsultaRequestDTO request,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // Same flow as the consig query, but with the noconsig DTO and service
                        // method.
                        var resp = await service.ConsultarNoConsigAsync(
                            UseCaseHeaderReader.GetUseCaseContextCode(httpContext),
                            request ?? new LiquiNoConsigConsultaRequestDTO());
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });

            // texto is a non-nullable query string, so the framework treats it as required and
            // rejects requests that omit it before this handler runs.
            app.MapGet("/liquidaciones/grabadas",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromQuery] string texto,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // texto is passed through as is; any trimming or empty-text handling is
                        // left to the service.
                        var resp = await service.BuscarGrabadasAsync(
                            UseCaseHeaderReader.GetUseCaseContextCode(httpContext), texto);
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });

            // listado is optional. Without it the service receives "ventas"; with ?listado=x it
            // receives "x" unchanged.
            app.MapPost("/liquidaciones/consig/imprimir",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromBody] LiquiConsigConsultaRequestDTO request,
                           [FromQuery] string? listado,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // The argument order is context code, listing name, then request, which
                        // differs from the consultar calls.
                        var resp = await service.ImprimirConsigAsync(
                            UseCaseHeaderReader.GetUseCaseContextCode(httpContext),
                            listado ?? "ventas",
                            request ?? new LiquiConsigConsultaRequestDTO());
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });

            // Uses the same "ventas" default as the consig print route, so the two default to the
            // same listing.
            app.MapPost("/liquidaciones/noconsig/imprimir",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromBody] LiquiNoConsigConsultaRequestDTO request,
                           [FromQuery] string? listado,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // Same fallback rules as the consig print: listado defaults to "ventas"
                        // and a null body becomes a new DTO.
                        var resp = await service.ImprimirNoConsigAsync(
                            UseCaseHeaderReader.GetUseCaseContextCode(httpContext),
                            listado ?? "ventas",
                            request ?? new LiquiNoConsigConsultaRequestDTO());
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });

            // These lambdas bind the generic helper to the consig service methods, producing
            // /liquidaciones/consig/previsualizar and /liquidaciones/consig/grabar.
            MapLiquidar<LiquiConsigLiquidarRequestDTO>(app, "consig",
                (s, uc, r) => s.PrevisualizarConsigAsync(uc, r),
                (s, uc, r) => s.GrabarConsigAsync(uc, r));

            // Same binding for noconsig, which yields /liquidaciones/noconsig/previsualizar and
            // /liquidaciones/noconsig/grabar.
            MapLiquidar<LiquiNoConsigLiquidarRequestDTO>(app, "noconsig",
                (s, uc, r) => s.PrevisualizarNoConsigAsync(uc, r),
                (s, uc, r) => s.GrabarNoConsigAsync(uc, r));
        }

        /// <summary>
        /// Registers a previsualizar/grabar route pair for one tipo. The class, new() constraint is
        /// what allows the new TRequest() fallback for a null body. Both result DTOs expose
        /// Success, which drives the 200/400 choice.
        /// </summary>
        private static void MapLiquidar<TRequest>(
            WebApplication app, string tipo,
            Func<ILiquidacionesService, string, TRequest, Task<LiquiPrevisualizacionDTO>> previsualizar,
            Func<ILiquidacionesService, string, TRequest, Task<LiquiGrabacionResponseDTO>> grabar)
            where TRequest : class, new()
        {
            // The route is built from tipo, so a new tipo needs only another MapLiquidar call with
            // its DTO and two service delegates.
            app.MapPost($"/liquidaciones/{tipo}/previsualizar",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromBody] TRequest request,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // The delegate receives the service resolved for this request, not one
                        // captured when the route was mapped.
                        var resp = await previsualizar(service, UseCaseHeaderReader.GetUseCaseContextCode(httpContext), request ?? new TRequest());
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });

            // This route shares nothing with previsualizar in this code. A grabar request is
            // handled on its own, whether or not a preview was requested first.
            app.MapPost($"/liquidaciones/{tipo}/grabar",
                    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
                    async (HttpContext httpContext,
                           [FromBody] TRequest request,
                           [FromServices] ISistemaConfigService sistemaConfig,
                           [FromServices] ILiquidacionesService service) =>
                    {
                        var autz = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(httpContext, sistemaConfig);
                        if (autz is not null) return autz;

                        // Same flow as previsualizar, except the result is a
                        // LiquiGrabacionResponseDTO from the grabar delegate.
                        var resp = await grabar(service, UseCaseHeaderReader.GetUseCaseContextCode(httpContext), request ?? new TRequest());
                        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
                    });
        }
    }
}
