/*
 * Exposes the billing-plan endpoints under "plan-fac/", each a thin wrapper that passes its bound
 * input to IPlanFacService and turns the returned response object into an HTTP result. Every
 * handler follows the same rule: on Success it returns 200 with the whole response, and otherwise
 * it serializes that same response as JSON with the status code carried in its Error. No state is
 * kept here; all logic lives in the service.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.PlanFac;
using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.SabioWeb;

/// <summary>
/// Controller minimal para endpoints de Plan de Facturación.
/// Todos los endpoints requieren autenticación Bearer + Rol "Interno".
/// </summary>
public static class PlanFacMinimalController
{
    /// <summary>
    /// Must be called on the WebApplication during startup. The {cuenta:int} constraint makes a
    /// non-integer segment fail to match the route, so the request gets a 404 without reaching the
    /// handler.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // GET /plan-fac/config
        app.MapGet("plan-fac/config", ObtenerConfigAsync);

        // POST /plan-fac/consultar
        app.MapPost("plan-fac/consultar", ConsultarClientesAsync);

        // GET /plan-fac/articulos/{cuenta}
        app.MapGet("plan-fac/articulos/{cuenta:int}", ConsultarArticulosAsync);

        // POST /plan-fac/articulos
        app.MapPost("plan-fac/articulos", GrabarArticulosAsync);

        // POST /plan-fac/reenviar-mail
        app.MapPost("plan-fac/reenviar-mail", ReenviarMailAsync);

        // GET /plan-fac/progreso
        app.MapGet("plan-fac/progreso", ObtenerProgreso);

        // POST /plan-fac/generar
        app.MapPost("plan-fac/generar", GenerarAsync);
    }

    /// <summary>
    /// In minimal APIs the attribute on the handler method becomes endpoint metadata, so a missing
    /// Bearer token yields 401 and a missing Interno role yields 403 before the body runs.
    /// AsParameters binds each DTO property separately from the query or route.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static async Task<IResult> ObtenerConfigAsync(
        [AsParameters] PlanFacParametrosDTO parametros,
        [FromServices] IPlanFacService service)
    {
        PlanFacConfigResponse response = await service.ObtenerConfigAsync(parametros);
        // If Error is null, the status falls back to 400; if Error carries 404, the client gets
        // 404 with the response as the body.
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static async Task<IResult> ConsultarClientesAsync(
        [FromBody] PlanFacConsultarRequest request,
        [FromServices] IPlanFacService service)
    {
        // A missing or malformed JSON body is rejected during binding with 400, so the service is
        // never called with a null request.
        PlanFacConsultarResponse response = await service.ConsultarClientesAsync(request);
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static async Task<IResult> ConsultarArticulosAsync(
        int cuenta,
        [AsParameters] PlanFacParametrosDTO parametros,
        [FromServices] IPlanFacService service)
    {
        // The account number comes from the route segment and the remaining filters come from the
        // query through the same DTO that the config endpoint uses.
        PlanFacArticulosResponse response = await service.ConsultarArticulosAsync(cuenta, parametros);
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static async Task<IResult> GrabarArticulosAsync(
        [FromBody] PlanFacGrabarArticulosRequest request,
        [FromServices] IPlanFacService service)
    {
        PlanFacArticulosResponse response = await service.GrabarArticulosAsync(request);
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static async Task<IResult> ReenviarMailAsync(
        [FromBody] PlanFacReenviarMailRequest request,
        [FromServices] IPlanFacService service)
    {
        PlanFacReenviarMailResponse response = await service.ReenviarMailAsync(request);
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static IResult ObtenerProgreso(
        string compro, int ano, int mes,
        [FromServices] IPlanFacService service)
    {
        // Unlike the other handlers, this one is synchronous. The compro, ano and mes values come
        // from the query string, so an absent or non-numeric ano or mes fails binding with 400.
        PlanFacProgresoResponse response = service.ObtenerProgreso(compro, ano, mes);
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
    }

    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
    private static async Task<IResult> GenerarAsync(
        [FromBody] PlanFacGenerarRequest request,
        [FromServices] IPlanFacService service)
    {
        // Generation reports failure only through Success and Error, so the status code is chosen
        // by the service rather than by exceptions.
        PlanFacGenerarResponse response = await service.GenerarAsync(request);
        return response.Success
            ? Results.Ok(response)
            : Results.Json(response, statusCode: response.Error?.StatusCode ?? 400);
    }
}
