/*
 * Maps three internal endpoints under /ventas-fenvilin: one reads the configuration, one saves it,
 * and one starts an import right away. Each handler has two checks. It first passes the role check
 * from the attribute, then a use-case permission check that can end the request with its own
 * result. Only after both checks does it call the config service. All three send the service's
 * response through Responder, so success and failure have the same shape on every route.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.VentasFenvilin;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.VentasFenvilin;

namespace SabioAPI.MinimalControllers;

public static class VentasFenvilinMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/ventas-fenvilin/config", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (
                HttpContext http,
                ISistemaConfigService sistema,
                IVentasFenvilinConfigService service) =>
            {
                // A non-null result means the permission check failed. It is returned as is, so
                // the service is never reached for that request.
                IResult? auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(http, sistema);
                if (auth is not null)
                    return auth;
                var response = await service.ObtenerAsync();
                return Responder(response);
            });

        app.MapPost("/ventas-fenvilin/config", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (
                HttpContext http,
                ISistemaConfigService sistema,
                IVentasFenvilinConfigService service,
                [FromBody] VentasFenvilinConfigGuardarRequestDTO request) =>
            {
                IResult? auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(http, sistema);
                if (auth is not null)
                    return auth;
                // The saved configuration comes only from the JSON body, bound to the request DTO
                // before the handler runs.
                var response = await service.GuardarAsync(request);
                return Responder(response);
            });

        app.MapPost("/ventas-fenvilin/importar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (
                HttpContext http,
                ISistemaConfigService sistema,
                IVentasFenvilinConfigService service,
                CancellationToken ct) =>
            {
                IResult? auth = await ApiUseCaseAuthorization.RequireUseCaseContextPermissionAsync(http, sistema);
                if (auth is not null)
                    return auth;
                // The injected token is the request-abort token, so the import can stop when the
                // client disconnects.
                var response = await service.ImportarAhoraAsync(ct);
                return Responder(response);
            });
    }

    /// <summary>
    /// Failures go out as JSON with the whole response body and the status code taken from its
    /// error, with 400 when there is no code to take. For example, an error carrying 409 gives a
    /// 409, and a failed response with no Error gives 400.
    /// </summary>
    private static IResult Responder<T>(T response) where T : ResponseModelDTO
        => response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
}
