/*
 * Maps five CRM connection endpoints under /crm/conexiones, each requiring the "RequireInterno"
 * authorization policy. Every handler runs the same gate first: it reads the alias from the
 * current user, returns 401 when it is null or empty, and returns 403 with a JSON message when
 * configuration does not recognise that alias as the channel's alias. Only then does it delegate
 * to the injected API client. The GET on the base path also merges per-alias health data into the
 * client's connection result. The webhook and sandbox handlers map the client's (ok, info) tuples
 * to 200 on success or 400 with info as the body.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using QuataTia.DTOs.WhatsApp;
using SabioAPI.Controllers;
using SabioAPI.Extensions;
using SabioAPI.Services.WhatsApp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http.HttpResults;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.WhatsApp
{
    public static class ConexionesWhatsAppMinimalController
    {
        /// <summary>
        /// Registers routes only; the handlers run per request, with services resolved by parameter
        /// injection.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // Returns the connection status enriched with per-alias data, wrapped in a one-element
            // list so the response matches the List<ConexionWhatsAppDTO> contract.
            app.MapGet("/crm/conexiones", async (
                IZernioApiClient zernio,
                IZernioHealthState salud,
                IConfiguration configuration,
                IHttpContextAccessor httpCtx,
                System.Threading.CancellationToken ct) =>
            {
                // A missing HttpContext makes alias null, which falls into the 401 branch below.
                var alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                // This check decides access; the separate TieneCanalPrendido call further down
                // only reports a flag and does not block the response.
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(
                        new MensajeRespuestaGenericoDTO<string>("Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales."),
                        statusCode: StatusCodes.Status403Forbidden);

                // The client call receives only the cancellation token, so the connection data
                // itself is not selected by alias; the alias is applied afterwards through the
                // health fields.
                var conexion = await zernio.ObtenerConexionAsync(ct);
                // An alias can pass the 403 gate yet yield false here, letting callers see a
                // recognised channel that is not switched on.
                conexion.AliasConfigurado = CrmWhatsAppCanal.TieneCanalPrendido(configuration, alias);
                // The null-conditional leaves the field null when no webhook event is recorded for
                // this alias; otherwise the stored UTC time is converted to the server's local
                // time.
                conexion.UltimoEventoWebhook = salud.UltimoEventoWebhookUtc(alias)?.ToLocalTime();
                // Count of waiting messages, tracked per alias by the health state.
                conexion.MensajesEnEspera = salud.MensajesEnEspera(alias);
                return Results.Ok(new List<ConexionWhatsAppDTO> { conexion });
            })
            .WithName("ObtenerConexionesWhatsApp")
            .WithTags("CRM - Conexiones")
            .RequireAuthorization("RequireInterno")
            .Produces<List<ConexionWhatsAppDTO>>(200)
            .Produces(401)
            .Produces(403);

            // Registra el webhook de mensajes en Zernio (idempotente).
            app.MapPost("/crm/conexiones/webhook", async (
                IZernioApiClient zernio,
                IConfiguration configuration,
                IHttpContextAccessor httpCtx,
                System.Threading.CancellationToken ct) =>
            {
                var alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(
                        new MensajeRespuestaGenericoDTO<string>("Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales."),
                        statusCode: StatusCodes.Status403Forbidden);

                // When ok is false, info becomes the 400 body; when ok is true, info is discarded
                // and the response is an empty 200.
                var (ok, info) = await zernio.AsegurarWebhookAsync(ct);
                return ok ? Results.Ok() : Results.BadRequest(info);
            })
            .WithName("RegistrarWebhookWhatsApp")
            .WithTags("CRM - Conexiones")
            .RequireAuthorization("RequireInterno")
            .Produces(200)
            .Produces(400)
            .Produces(401)
            .Produces(403);

            // The client is called with only the token, so the alias serves solely as the access
            // gate for this listing.
            app.MapGet("/crm/conexiones/sandbox", async (
                IZernioApiClient zernio,
                IConfiguration configuration,
                IHttpContextAccessor httpCtx,
                System.Threading.CancellationToken ct) =>
            {
                var alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(
                        new MensajeRespuestaGenericoDTO<string>("Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales."),
                        statusCode: StatusCodes.Status403Forbidden);

                var sesiones = await zernio.ListarSesionesSandboxAsync(ct);
                return Results.Ok(sesiones);
            })
            .WithName("ListarSesionesSandboxWhatsApp")
            .WithTags("CRM - Conexiones")
            .RequireAuthorization("RequireInterno")
            .Produces<List<SandboxSesionDTO>>(200)
            .Produces(401)
            .Produces(403);

            // The request body is bound from JSON, and only its Telefono value is forwarded to the
            // client.
            app.MapPost("/crm/conexiones/sandbox", async (
                ActivarSandboxRequestDTO request,
                IZernioApiClient zernio,
                IConfiguration configuration,
                IHttpContextAccessor httpCtx,
                System.Threading.CancellationToken ct) =>
            {
                var alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(
                        new MensajeRespuestaGenericoDTO<string>("Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales."),
                        statusCode: StatusCodes.Status403Forbidden);

                // On success the created session is returned as the 200 body; on failure info is
                // returned instead and sesion is ignored.
                var (ok, info, sesion) = await zernio.ActivarSandboxAsync(request.Telefono, ct);
                return ok ? Results.Ok(sesion) : Results.BadRequest(info);
            })
            .WithName("ActivarSesionSandboxWhatsApp")
            .WithTags("CRM - Conexiones")
            .RequireAuthorization("RequireInterno")
            .Produces<SandboxSesionDTO>(200)
            .Produces(400)
            .Produces(401)
            .Produces(403);

            // sesionId comes from the route segment and is passed to the client unchanged.
            app.MapDelete("/crm/conexiones/sandbox/{sesionId}", async (
                string sesionId,
                IZernioApiClient zernio,
                IConfiguration configuration,
                IHttpContextAccessor httpCtx,
                System.Threading.CancellationToken ct) =>
            {
                var alias = httpCtx.HttpContext?.User.GetAlias();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                if (!CrmWhatsAppCanal.EsAliasDelCanal(configuration, alias))
                    return Results.Json(
                        new MensajeRespuestaGenericoDTO<string>("Esta empresa no tiene configurado el canal del CRM (Zernio). Se configura en CRM → Canales."),
                        statusCode: StatusCodes.Status403Forbidden);

                // Same mapping as the webhook call: ok gives an empty 200, otherwise info becomes
                // the 400 body.
                var (ok, info) = await zernio.RevocarSandboxAsync(sesionId, ct);
                return ok ? Results.Ok() : Results.BadRequest(info);
            })
            .WithName("RevocarSesionSandboxWhatsApp")
            .WithTags("CRM - Conexiones")
            .RequireAuthorization("RequireInterno")
            .Produces(200)
            .Produces(400)
            .Produces(401)
            .Produces(403);
        }
    }
}
