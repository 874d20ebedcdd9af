/*
 * Exposes create, read, update and delete endpoints for transport accounts, plus vehiculos and
 * choferes lookups by number, all limited to the Interno role. Each handler hands its service call
 * to ConPermisoAsync as a deferred lambda, so the service runs only after the checks pass. Reads
 * pass no action code and are gated only by the use-case context check. Create, modify and delete
 * each add a named action permission, which is checked against the caller's alias. The helper then
 * turns the service's ResponseModelDTO into a 200 or into a JSON error that carries the response's
 * own status code.
 */
using System.Security.Claims;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Transportes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace SabioAPI.MinimalControllers.SabioWeb;

public static class TransportesMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("transportes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ITransportesService service) =>
        {
            // A null action code skips the per-action permission check, so reads need only the
            // use-case context check.
            return await ConPermisoAsync(http, sistemaConfig, null, () => service.ListarAsync());
        });

        app.MapGet("transportes/{cuenta:int}/detalle", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (int cuenta, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ITransportesService service) =>
        {
            return await ConPermisoAsync(http, sistemaConfig, null, () => service.ObtenerDetalleAsync(cuenta));
        });

        app.MapGet("transportes/vehiculos/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (short numero, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ITransportesService service) =>
        {
            return await ConPermisoAsync(http, sistemaConfig, null, () => service.ObtenerVehiculoAsync(numero));
        });

        app.MapGet("transportes/choferes/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (short numero, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ITransportesService service) =>
        {
            return await ConPermisoAsync(http, sistemaConfig, null, () => service.ObtenerChoferAsync(numero));
        });

        app.MapPost("transportes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async ([FromBody] GrabarTransporteRequest request, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ITransportesService service) =>
        {
            // Writes pass an action code. For example, a POST from an alias without ALTATRANSP
            // gets a 403, and CrearAsync is never called.
            return await ConPermisoAsync(http, sistemaConfig, "ALTATRANSP", () => service.CrearAsync(request));
        });

        app.MapPut("transportes/{cuenta:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (int cuenta, [FromBody] GrabarTransporteRequest request, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ITransportesService service) =>
        {
            return await ConPermisoAsync(http, sistemaConfig, "MODITRANSP", () => service.ModificarAsync(cuenta, request));
        });

        app.MapDelete("transportes/{cuenta:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
        async (int cuenta, HttpContext http, [FromServices] ISistemaConfigService sistemaConfig, [FromServices] ITransportesService service) =>
        {
            return await ConPermisoAsync(http, sistemaConfig, "ELIMTRANSP", () => service.EliminarAsync(cuenta));
        });
    }

    /// <summary>
    /// Runs the checks in order: the use-case context first, then the optional action permission,
    /// and only then the deferred service call. T is constrained to ResponseModelDTO so that
    /// Success and Error can be read from the result.
    /// </summary>
    private static async Task<IResult> ConPermisoAsync<T>(
        HttpContext http,
        ISistemaConfigService sistemaConfig,
        string? permisoAccion,
        Func<Task<T>> accion)
        where T : ResponseModelDTO
    {
        // A non-null result is an error response that is already built, and it is returned
        // unchanged.
        var ctxErr = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(http, sistemaConfig);
        if (ctxErr is not null)
            return ctxErr;

        if (permisoAccion is not null)
        {
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
            // A missing or empty alias in the claims counts as having no permission, and
            // TienePermisoAsync is not called.
            if (string.IsNullOrEmpty(alias) || !await sistemaConfig.TienePermisoAsync(alias, permisoAccion))
                return Results.Json(new MensajeRespuestaGenericoDTO<string>("No tiene permiso para esta acción (" + permisoAccion + ")."), statusCode: StatusCodes.Status403Forbidden);
        }

        var response = await accion();
        // A failed response keeps its body. Its Error.StatusCode sets the status, and when Error
        // is null the status falls back to 400.
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? StatusCodes.Status400BadRequest);
    }
}
