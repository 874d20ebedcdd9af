using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using SabioAPI.Interfaces;
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace SabioAPI.Services.Mcp;

/// <summary>
/// Autenticación del servidor MCP con el token de MelvaZa, que llega como "Bearer".
/// Sin esa cabecera no hay resultado; un token que no vale es una falla.
/// </summary>
public sealed class McpAutenticacion : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string Esquema = "SabioMcp";

    private readonly IMcpTokenService _tokens;

    public McpAutenticacion(IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger, UrlEncoder encoder, IMcpTokenService tokens)
        : base(options, logger, encoder)
    {
        _tokens = tokens;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var encabezado = Request.Headers.Authorization.ToString();
        // A missing or non-Bearer header returns no result rather than a failure, so other schemes
        // can still authenticate the request.
        if (!encabezado.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        // Everything after "Bearer " is passed as is, with no trimming. Aborting the request
        // cancels the validation.
        var usuario = await _tokens.ValidarAsync(encabezado["Bearer ".Length..], Context.RequestAborted);

        // A present but rejected token fails outright, so a challenge is issued instead of the
        // request continuing anonymously.
        if (usuario == null)
            return AuthenticateResult.Fail("El token de MelvaZa no vale (vencido, revocado o el usuario está deshabilitado).");

        var principal = McpTokenService.Principal(usuario, Esquema);
        var ticket = new AuthenticationTicket(principal, Esquema);
        return AuthenticateResult.Success(ticket);
    }
}
