/*
 * Maps three Bearer-protected SabioWeb endpoints for the Interno and Vendedor roles. They check an
 * authorization key against the caller's company alias, record an event, and read the state of an
 * idempotent save. Each handler validates its input, calls its injected service and shapes the
 * HTTP result.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Escritorio;

namespace SabioAPI.MinimalControllers.SabioWeb;

/// <summary>Endpoints SabioWeb transversales: claves de autorización, log y grabación.</summary>
public static class ComprobantesAutorizacionMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost("comprobantes/autorizar-clave",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromBody] AutorizarClaveRequest request, HttpContext httpContext,
                   [FromServices] IClavesAutorizacionService claves) =>
            {
                // The company alias comes from the caller's claims, not from the request body, so
                // a key is checked against the caller's own company.
                string? empresa = ApiUseCaseAuthorization.GetAliasFromClaims(httpContext);
                // Without an alias the handler answers 401 with an AutorizarClaveResponse body and
                // does not call the service.
                if (string.IsNullOrEmpty(empresa))
                    return Results.Json(new AutorizarClaveResponse(false, "No se identificó la empresa del usuario."),
                        statusCode: StatusCodes.Status401Unauthorized);
                // A null Parametro becomes an empty string and is trimmed, while Clave is passed
                // unchanged.
                var r = await claves.ValidarAsync(empresa, (request.Parametro ?? string.Empty).Trim(), request.Clave);
                // A rejected key still yields 200, with Valida false and the service's message.
                return Results.Ok(new AutorizarClaveResponse(r.Valida, r.Mensaje));
            });

        // Registro de un evento.
        app.MapPost("comprobantes/log-evento",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            async ([FromBody] EscritorioLogRequest request, [FromServices] IEscritorioDatosService service) =>
            {
                // A blank or whitespace-only Caso is rejected with 400 before the service is
                // reached.
                if (string.IsNullOrWhiteSpace(request.Caso))
                    return Results.BadRequest(new ErrorModelDTO { StatusCode = 400, Detail = "Falta el evento." });
                ResponseModelDTO response = await service.LogAsync(request);
                return response.Success ? Results.Ok(response) : Results.BadRequest(response.Error);
            });

        // Estado de una grabación idempotente.
        app.MapGet("comprobantes/grabacion/{clave}",
            [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Vendedor")]
            (string clave, [FromServices] IGrabacionIdempotenteService idempotencia) =>
            {
                (EstadoGrabacionIdempotente estado, object? resultado) = idempotencia.Consultar(clave);
                // The reply is 200 for every state. A stored result is serialized by its runtime
                // type into a JsonElement, and a null result stays null.
                return Results.Ok(new EstadoGrabacionDTO
                {
                    Estado = estado.ToString(),
                    Resultado = resultado is null ? null : JsonSerializer.SerializeToElement(resultado, resultado.GetType()),
                });
            });
    }
}
