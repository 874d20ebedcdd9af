/*
 * Registers two POST endpoints that take a JSON body and hand it to
 * IComprobanteMailVistaPreviaService, one to build a mail draft and one to send it. Both require a
 * Bearer token carrying the Interno role. Each returns 200 with the service response when Success
 * is true, otherwise the same response body with status 400.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.Comprobantes;

namespace SabioAPI.MinimalControllers.Comprobantes;

public static class ComprobanteMailMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/comprobantes/mail/borrador", [Microsoft.AspNetCore.Authorization.Authorize(
        AuthenticationSchemes = "Bearer",
        Roles = "Interno")] async Task<IResult> (
            [FromBody] ComprobanteMailOrigenDTO origen,
            [FromServices] IComprobanteMailVistaPreviaService service) =>
        {
            // The draft call takes no cancellation token, so it runs to completion even if the
            // client disconnects.
            var response = await service.BorradorAsync(origen);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        });

        app.MapPost("/comprobantes/mail/enviar", [Microsoft.AspNetCore.Authorization.Authorize(
        AuthenticationSchemes = "Bearer",
        Roles = "Interno")] async Task<IResult> (
            [FromBody] ComprobanteMailEnviarDTO request,
            [FromServices] IComprobanteMailVistaPreviaService service,
            CancellationToken ct) =>
        {
            // The request's CancellationToken is passed to the send, so a client abort can cancel
            // it while it is in progress.
            var response = await service.EnviarAsync(request, ct);
            return response.Success
                ? Results.Ok(response)
                : Results.Json(response, statusCode: StatusCodes.Status400BadRequest);
        });
    }
}
