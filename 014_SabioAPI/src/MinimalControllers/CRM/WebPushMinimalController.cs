/*
 * Maps the CRM push notification routes. Four routes require the "RequireInterno" policy and pass
 * their work to ICrmWebPushService. A fifth route, the anonymous central send, forwards an already
 * built notification to FCM through PushFcm. The subscribe, unsubscribe and test handlers run the
 * same identity steps in the same order: an alias from the user, then the "UserId" claim parsed as
 * a positive int. Either check failing ends the request with 401 before the body is looked at.
 * Service results go back unchanged to the caller.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using SabioAPI.Extensions;
using SabioAPI.Services.Configuration;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.CRM;
using System.Security.Claims;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>
/// Notificaciones push de la PWA del CRM: clave pública VAPID, <c>subscribe</c> / <c>unsubscribe</c> /
/// <c>test</c> con el token interno (<c>RequireAuthorization("RequireInterno")</c>), y el envío central por FCM.
/// </summary>
public static class WebPushMinimalController
{
    /// <summary>
    /// Largo máximo aceptado para el token FCM en el envío central.
    /// </summary>
    private const int TopeToken = 4096;

    /// <summary>
    /// Registers all five routes. Their handlers get ICrmWebPushService, IHttpContextAccessor,
    /// ConfiguracionRemotaCentral and PushFcm from the service container on each request, so those
    /// types must be registered before the routes are hit.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // GET /crm/push/vapid-public-key
        app.MapGet("crm/push/vapid-public-key", (ICrmWebPushService push) =>
                Results.Ok(push.ObtenerClavePublica()))
            .WithName("WebPushVapidPublicKey")
            .WithTags("CRM", "WebPush")
            .RequireAuthorization("RequireInterno")
            .Produces<WebPushVapidPublicKeyDTO>();

        // POST /crm/push/subscribe
        app.MapPost("crm/push/subscribe", (
                ICrmWebPushService push,
                IHttpContextAccessor httpCtx,
                [FromBody] WebPushSubscribeRequestDTO body) =>
            {
                // If the accessor has no HttpContext, the null-conditional chain gives a null
                // alias and the request ends as 401.
                var ctx = httpCtx.HttpContext;
                var alias = ctx?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();

                // The personal id comes only from the token's "UserId" claim, never from the body.
                // A missing claim, non-numeric text such as "abc", or a value such as 0 or -3 all
                // give 401.
                var userIdStr = ctx?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                if (!int.TryParse(userIdStr, out var personalId) || personalId <= 0)
                    return Results.Unauthorized();

                // The body is checked only after identity, so an unauthenticated caller with no
                // body gets 401, not 400.
                if (body == null)
                    return Results.BadRequest(new WebPushActionResultDTO { Success = false, Error = "Body requerido." });

                // If the client sent no user agent, the request's User-Agent header is written
                // into the bound body before it reaches the service.
                if (string.IsNullOrWhiteSpace(body.UserAgent))
                    body.UserAgent = ctx?.Request.Headers.UserAgent.ToString();

                // The service decides whether the subscription is valid. A result with Success
                // false is returned unchanged with 400, so its Error text reaches the client.
                var result = push.Suscribir(alias, personalId, body);
                if (!result.Success)
                    return Results.BadRequest(result);
                return Results.Ok(result);
            })
            .WithName("WebPushSubscribe")
            .WithTags("CRM", "WebPush")
            .RequireAuthorization("RequireInterno")
            .Produces<WebPushActionResultDTO>()
            .Produces<WebPushActionResultDTO>(StatusCodes.Status400BadRequest);

        // POST /crm/push/unsubscribe
        app.MapPost("crm/push/unsubscribe", (
                ICrmWebPushService push,
                IHttpContextAccessor httpCtx,
                [FromBody] WebPushUnsubscribeRequestDTO body) =>
            {
                // These are the same identity checks as subscribe, in the same order.
                var ctx = httpCtx.HttpContext;
                var alias = ctx?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();

                var userIdStr = ctx?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                if (!int.TryParse(userIdStr, out var personalId) || personalId <= 0)
                    return Results.Unauthorized();

                // Unlike subscribe, a non-blank Endpoint is required here, and it is the only body
                // field sent to the service.
                if (body == null || string.IsNullOrWhiteSpace(body.Endpoint))
                    return Results.BadRequest(new WebPushActionResultDTO { Success = false, Error = "Endpoint requerido." });

                var result = push.Desuscribir(alias, personalId, body.Endpoint);
                if (!result.Success)
                    return Results.BadRequest(result);
                return Results.Ok(result);
            })
            .WithName("WebPushUnsubscribe")
            .WithTags("CRM", "WebPush")
            .RequireAuthorization("RequireInterno")
            .Produces<WebPushActionResultDTO>()
            .Produces<WebPushActionResultDTO>(StatusCodes.Status400BadRequest);

        // POST /crm/push/test
        app.MapPost("crm/push/test", async (
                ICrmWebPushService push,
                IHttpContextAccessor httpCtx,
                [FromBody] WebPushUnsubscribeRequestDTO body,
                CancellationToken ct) =>
            {
                // These are the same identity checks again. The test route reuses the unsubscribe
                // DTO and reads only its Endpoint.
                var ctx = httpCtx.HttpContext;
                var alias = ctx?.User.GetAlias();
                if (string.IsNullOrEmpty(alias))
                    return Results.Unauthorized();

                var userIdStr = ctx?.User.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
                if (!int.TryParse(userIdStr, out var personalId) || personalId <= 0)
                    return Results.Unauthorized();

                // A missing body is accepted: body?.Endpoint then passes null to the service. The
                // service's result always comes back with 200, whatever it reports.
                var test = await push.ProbarAsync(alias, personalId, body?.Endpoint, ct);
                return Results.Ok(test);
            })
            .WithName("WebPushTest")
            .WithTags("CRM", "WebPush")
            .RequireAuthorization("RequireInterno")
            .Produces<WebPushTestResultDTO>();

        // POST /crm/push/central/enviar — la central recibe el aviso ya armado y lo manda por FCM.
        // Sin JWT: sólo responde en la central y exige que reconozca el id y la llave de quien llama.
        app.MapPost("crm/push/central/enviar", async (
                [FromBody] PushCentralRequestDTO body,
                IConfiguration configuracion,
                [FromServices] ConfiguracionRemotaCentral central,
                [FromServices] PushFcm fcm,
                CancellationToken ct) =>
            {
                // Fuera de la central el endpoint no existe.
                if (!ConfiguracionRemotaCentral.EsCentral(configuracion)) return Results.NotFound();

                // Id y llave no reconocidos: 403.
                if (body == null || !central.Reconoce(body.Id, body.Llave)) return Results.StatusCode(403);

                // Token obligatorio y con tope de largo; el aviso no puede llegar vacío.
                if (string.IsNullOrWhiteSpace(body.Token) || body.Token.Length > TopeToken || body.Datos.Count == 0)
                    return Results.BadRequest();

                // Runs only after the three guards above pass. The FCM outcome is copied field by
                // field into PushCentralResultDTO and returned with 200 even when nothing was
                // delivered, so callers must read Entregado and TokenVencido.
                var envio = await fcm.DirectoAsync(body.Token, body.Datos, ct);
                return Results.Ok(new PushCentralResultDTO
                {
                    Entregado = envio.Entregado,
                    TokenVencido = envio.TokenVencido,
                    Detalle = envio.Detalle
                });
            })
            .WithName("PushCentralEnviar")
            .WithTags("CRM", "WebPush")
            .AllowAnonymous()
            .WithDescription("Un servidor le pasa a la central un aviso para la app del teléfono, que ella manda por FCM.")
            .Produces<PushCentralResultDTO>();
    }
}
