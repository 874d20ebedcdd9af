using System;

namespace SabioAPI.Services.Agenda;

/// <summary>
/// Los tokens de acceso a Microsoft Graph.
/// </summary>
public sealed class AgendaOAuthTokens
{
	/// <summary>Token de acceso, el que acompaña a cada consulta a Graph.</summary>
	public string Acceso { get; set; } = string.Empty;

	/// <summary>El token de renovación.</summary>
	public string Renovar { get; set; }

	/// <summary>Cuándo vence el acceso.</summary>
	public System.DateTime VenceUtc { get; set; }
}

/// <summary>
/// El resultado del canje del código por tokens: los tokens, o el motivo y el tipo de rechazo.
/// </summary>
public sealed record AgendaOAuthCanje(AgendaOAuthTokens Tokens, string Motivo, AgendaOAuthRechazo Rechazo);

/// <summary>
/// Una conexión recibida que queda pendiente: la empresa, el usuario, el tipo y sus datos.</summary>
public sealed record AgendaConexionPendiente(string Alias, int Usuario, string Tipo, object Datos)
{
	/// <summary>El tipo de conexión que es un mail.</summary>
	public const string TipoMail = "mail";

	/// <summary>
	/// Exact, case-sensitive comparison with "mail". A Tipo of "Mail" or null gives false.
	/// </summary>
	public bool Mail => Tipo == TipoMail;
}
