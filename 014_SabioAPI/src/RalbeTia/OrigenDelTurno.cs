using RalbeTia.Sdk.Permissions;
using Microsoft.AspNetCore.Http;

namespace SabioAPI.RalbeTia;

/// <summary>
/// El origen del turno como lo recibe una herramienta: quién —el principal autenticado—, sobre qué
/// —el chat y su título—, el usuario que recibe el push, el contexto HTTP y qué lo disparó.
/// </summary>
public sealed record OrigenDelTurno(
    AgentPrincipal Principal,
    string? ChatId,
    string? ChatTitulo,
    int UsuarioPush,
    DefaultHttpContext? Contexto,
    string Disparo = OrigenDelTurno.DisparoUsuario,
    string? Motivo = null)
{
    /// <summary>De dónde salió el turno.</summary>
    public const string DisparoUsuario = "usuario";
    /// <summary>
    /// Disparo is a plain string, so only these constants are meant to appear in it. Its default is
    /// "usuario".
    /// </summary>
    public const string DisparoServidor = "servidor";
    public const string DisparoFondo = "fondo";

    /// <summary>
    /// ModeloCentral sits outside the positional parameters, so it can only be set through an
    /// initializer or a with expression.
    /// </summary>
    public ModeloCentral? ModeloCentral { get; init; }
}
