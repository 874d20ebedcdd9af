using System.IdentityModel.Tokens.Jwt;
using System.Net.WebSockets;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using SabioAPI.Extensions;
using SabioAPI.SabioIA.Services.Multimodal;
using RalbeTia.Sdk.Permissions;

namespace SabioAPI.SabioIA.Controllers;

/// <summary>
/// Dictado en vivo con Selrovik: un WebSocket donde la voz del usuario llega al Realtime API
/// y el texto (el dictado) vuelve al panel.
/// </summary>
/// <remarks>
/// **Por qué un WebSocket y no un POST streaming como el chat.** El micrófono del
/// navegador produce audio mientras el usuario habla, y no hay forma confiable de
/// mandárselo a OpenAI con un POST de duración desconocida a través de Cloudflare (corta
/// a los 100 segundos) y el proxy de Vite. El WebSocket viaja full-duplex: audio arriba,
/// texto abajo, sin cortes y atravesando el mismo proxy que ya cruza
/// <see cref="SabioSignalRController"/>. El resto (turno de palabra del servidor, corte de
/// la respuesta al hablar, cancelación por desconexión) vive en
/// <see cref="SabioAIDictadoEnVivoRelay"/>.
///
/// **La identidad no va en el query string.** El navegador no arma headers en un
/// WebSocket, y un token en la URL queda en los logs; va en el subprotocolo
/// <c>bearer.&lt;token&gt;</c> (la sesión que elige el cliente es <c>sabio-dictado</c>) y
/// el servidor contesta el apretón siempre con <c>sabio-dictado</c>, que es lo que
/// pactaron las dos puntas. Los permisos se consultan con
/// <see cref="IAgentCapabilityPolicy"/> como en el chat.
/// </remarks>
public static class SabioAIDictadoEndpoint
{
    /// <summary>Subprotocolo de la sesión que el cliente pide.</summary>
    private const string Subprotocolo = "sabio-dictado";
    /// <summary>Prefijo del subprotocolo que lleva el token JWT.</summary>
    private const string PrefijoToken = "bearer.";

    /// <summary>
    /// Maps the live dictation WebSocket. The checks run in a fixed order: WebSocket request,
    /// session subprotocol, token, then permission; the socket is accepted only after all of them
    /// pass, so every rejection is still a plain HTTP response.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.Map(
                "/sabioia/audio/dictado",
                async (
                    HttpContext context,
                    [FromServices] SabioAIDictadoEnVivoRelay relay,
                    [FromServices] IOptionsMonitor<JwtBearerOptions> jwtOptions) =>
                {
                    // A request that is not a WebSocket upgrade (for example one where a proxy
                    // dropped the Upgrade header) gets 400 here, before any token work.
                    if (!context.WebSockets.IsWebSocketRequest)
                    {
                        return Rechazar(
                            context,
                            "no llegó como WebSocket (¿el proxy no lo deja pasar?)",
                            Results.BadRequest(new { message = "Este endpoint es sólo para WebSocket." }));
                    }

                    IList<string> pedidos = context.WebSockets.WebSocketRequestedProtocols;
                    // The session subprotocol must be offered exactly, compared ordinally and
                    // case-sensitively; without it the handshake could not answer with the
                    // protocol the client asked for.
                    if (!pedidos.Contains(Subprotocolo, StringComparer.Ordinal))
                    {
                        return Rechazar(
                            context,
                            "subprotocolo desconocido",
                            Results.BadRequest(new { message = "Subprotocolo desconocido." }));
                    }

                    // Takes the first offered protocol starting with "bearer." and strips the
                    // prefix; if none is offered, the token is null and validation rejects it as
                    // 401.
                    string? token = pedidos.FirstOrDefault(p => p.StartsWith(PrefijoToken, StringComparison.Ordinal))
                        ?[PrefijoToken.Length..];
                    ClaimsPrincipal? usuario = ValidarToken(token, jwtOptions);
                    if (usuario == null)
                    {
                        return Rechazar(context, "token inválido o vencido", Results.Unauthorized());
                    }

                    // Sets the validated principal on the context so that the permission policy
                    // resolved below sees this user; the endpoint is anonymous, so nothing else
                    // fills it.
                    context.User = usuario;

                    // El dictado pide lo mismo que el chat: quien puede usar a Selrovik puede dictarle.
                    IReadOnlySet<string> permisos = await context.RequestServices
                        .GetRequiredService<IAgentCapabilityPolicy>()
                        .ResolveGrantedAsync(new[] { "agent.usar" }, context.RequestAborted);
                    // Only "agent.usar" is asked for, so the returned set either has it or
                    // doesn't; a missing grant becomes 403 rather than 401, because the identity
                    // is valid.
                    if (!permisos.Contains("agent.usar"))
                    {
                        return Rechazar(
                            context,
                            "sin permiso de usar a Selrovik",
                            Results.Json(new { message = "No tenés permiso para usar a Selrovik." }, statusCode: StatusCodes.Status403Forbidden));
                    }

                    // La conexión es larga: el token se valida una vez, al abrirla.
                    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync(Subprotocolo);
                    // Runs for the whole session; the socket is disposed by the using declaration
                    // once the relay returns, and RequestAborted ends the relay on disconnect.
                    await relay.AtenderAsync(socket, usuario.GetAlias(), context.RequestAborted);
                    // The response was already taken over by the WebSocket, so nothing more may be
                    // written here.
                    return Results.Empty;
                })
            // El navegador no manda el header Authorization en un WebSocket: el token se valida a mano.
            .AllowAnonymous()
            .WithTags("SabioIA")
            .WithName("SabioIADictadoEnVivo")
            .WithSummary("Dictado en vivo por WebSocket: audio PCM16 hacia arriba, texto hacia abajo.");
    }

    /// <summary>Registra el rechazo (paridad con SabioSignalRController.Negociar) y lo devuelve.</summary>
    private static IResult Rechazar(HttpContext context, string motivo, IResult respuesta)
    {
        // Logs the reason and the User-Agent only; the token is never written to the log.
        MyLogger.logger.Warning(
            "Dictado en vivo rechazado: {Motivo}. Cliente: {UserAgent}",
            motivo,
            context.Request.Headers.UserAgent.ToString());
        return respuesta;
    }

    /// <summary>
    /// Valida el JWT con los mismos parámetros que la autenticación Bearer de la API:
    /// lo que entra por un WebSocket es exactamente lo que entraría por un header.
    /// </summary>
    private static ClaimsPrincipal? ValidarToken(string? token, IOptionsMonitor<JwtBearerOptions> jwtOptions)
    {
        // A null, empty or whitespace token is rejected without calling the handler.
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        try
        {
            // Reads the options of the Bearer scheme so that issuer, audience, signing keys and
            // lifetime checks match the header-based authentication.
            JwtBearerOptions opciones = jwtOptions.Get(JwtBearerDefaults.AuthenticationScheme);
            // MapInboundClaims is copied so that claim types come out with the same names as in
            // normal requests; otherwise lookups like the alias could miss.
            JwtSecurityTokenHandler handler = new()
            {
                MapInboundClaims = opciones.MapInboundClaims
            };
            return handler.ValidateToken(token, opciones.TokenValidationParameters, out _);
        }
        catch (Exception)
        {
            // Any validation failure (bad signature, expired, malformed) turns into null, which
            // the caller reports as 401.
            return null;
        }
    }
}
