/*
 * Exposes the Sabio Mail HTTP surface: an anonymous webhook that hands raw SES/SNS bounce and
 * complaint notifications to the events service, a send endpoint, and a lookup of which addresses
 * are suppressed. Send and lookup both authenticate with the X-Sabio-Mail-Key header through the
 * sender, then check that SES SMTP is available before doing any work. On failure, send returns an
 * error DTO with a matching status code, and the lookup returns an empty response DTO. The
 * client's RequestAborted token is passed to every service call, so a disconnect can cancel the
 * work.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Mail;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.Mail;

/// <summary>
/// Endpoints de Sabio Mail: webhook de eventos SES, envío y consulta de supresión.
/// </summary>
public static class FenriTecMinimalController
{
    /// <summary>
    /// Upper bound on how many addresses one suppression lookup forwards to the sender.
    /// </summary>
    private const int MaxMailsConsulta = 50000;

    public static void Map(WebApplication app)
    {
        // The body is read as a plain string and parsed by the events service, which also picks
        // the HTTP status returned here.
        app.MapPost("/mail/ses-eventos", async (
            HttpRequest http,
            [FromServices] IFenriTecEventosService eventos) =>
        {
            using var reader = new StreamReader(http.Body);
            var body = await reader.ReadToEndAsync();
            var code = await eventos.ProcesarCuerpoAsync(body, http.HttpContext.RequestAborted);
            return Results.StatusCode(code);
        })
            .AllowAnonymous()
            .DisableAntiforgery()
            .WithName("FenriTecSesEventos")
            .WithTags("Mail")
            .WithSummary("Webhook SNS de Bounce y Complaint de SES")
            .Produces(200)
            .Produces(400)
            .Produces(403)
            .Produces(500);

        // Guards run in a fixed order: API key, then SMTP presence, then the enabled flag. The
        // first one that fails decides the status and message.
        app.MapPost("/mail/enviar", async (
            HttpRequest http,
            [FromBody] FenriTecEnviarRequestDTO request,
            [FromServices] IFenriTecSender sender) =>
        {
            // A missing header is not rejected here; it is still converted to a string and
            // ApiKeyValida decides.
            http.Headers.TryGetValue("X-Sabio-Mail-Key", out var apiKeyHeader);
            if (!sender.ApiKeyValida(apiKeyHeader.ToString()))
            {
                return Results.Json(
                    new FenriTecEnviarResponseDTO
                    {
                        Success = false,
                        Mensaje = "API key de Sabio Mail inválida.",
                        Error = new ErrorModelDTO
                        {
                            ErrorTitle = "Unauthorized",
                            StatusCode = StatusCodes.Status401Unauthorized,
                            Detail = "API key de Sabio Mail inválida."
                        }
                    },
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            // Checked before IsConfigured, so a server with no SMTP setup reports that message
            // rather than "not enabled".
            if (!sender.TieneSmtpSes)
            {
                return Results.Json(
                    new FenriTecEnviarResponseDTO
                    {
                        Success = false,
                        Mensaje = "Sabio Mail SMTP no está configurado en este servidor.",
                        Error = new ErrorModelDTO
                        {
                            ErrorTitle = "Error",
                            StatusCode = StatusCodes.Status503ServiceUnavailable,
                            Detail = "Sabio Mail SMTP no está configurado en este servidor."
                        }
                    },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            if (!sender.IsConfigured)
            {
                return Results.Json(
                    new FenriTecEnviarResponseDTO
                    {
                        Success = false,
                        Mensaje = "Sabio Mail no está habilitado en este servidor.",
                        Error = new ErrorModelDTO
                        {
                            ErrorTitle = "Error",
                            StatusCode = StatusCodes.Status503ServiceUnavailable,
                            Detail = "Sabio Mail no está habilitado en este servidor."
                        }
                    },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            var result = await sender.SendAsync(request, http.HttpContext.RequestAborted);
            // A partial outcome counts as 200. For example, Success false with 2 suppressed
            // recipients gives 200. Success false with no suppressed recipients and
            // Error.StatusCode 400 gives 400, and a null Error gives 500.
            var statusCode = result.Success || result.Suprimidos is { Count: > 0 }
                ? StatusCodes.Status200OK
                : result.Error?.StatusCode ?? StatusCodes.Status500InternalServerError;

            // Both branches serialize the same result; only the status code differs.
            return statusCode == StatusCodes.Status200OK
                ? Results.Ok(result)
                : Results.Json(result, statusCode: statusCode);
        });

        // Unlike send, this route checks only the API key and SMTP presence, not IsConfigured.
        app.MapPost("/mail/supresion", async (
            HttpRequest http,
            [FromBody] FenriTecSupresionConsultaDTO consulta,
            [FromServices] IFenriTecSender sender) =>
        {
            http.Headers.TryGetValue("X-Sabio-Mail-Key", out var apiKeyHeader);
            if (!sender.ApiKeyValida(apiKeyHeader.ToString()))
            {
                return Results.Json(
                    new FenriTecSupresionRespuestaDTO(),
                    statusCode: StatusCodes.Status401Unauthorized);
            }

            if (!sender.TieneSmtpSes)
            {
                return Results.Json(
                    new FenriTecSupresionRespuestaDTO(),
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // A null request or null Mails becomes an empty list, and anything beyond the cap is
            // dropped: 60000 addresses become the first 50000.
            var mails = (consulta?.Mails ?? []).Take(MaxMailsConsulta).ToList();
            var suprimidos = await sender.SuprimidosAsync(mails, http.HttpContext.RequestAborted);

            return Results.Ok(new FenriTecSupresionRespuestaDTO
            {
                Success = true,
                Suprimidos = suprimidos
            });
        })
            .AllowAnonymous()
            .DisableAntiforgery()
            .WithName("FenriTecSupresion")
            .WithTags("Mail")
            .WithSummary("Cuáles de estos mails no reciben más (rebotaron o marcaron spam)")
            .Produces<FenriTecSupresionRespuestaDTO>(200)
            .Produces(401)
            .Produces(503);
    }
}
