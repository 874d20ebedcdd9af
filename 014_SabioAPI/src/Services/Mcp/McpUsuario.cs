
/*
 * Immutable record describing an MCP user: alias, number, login, root flag.
 */
namespace SabioAPI.Services.Mcp;

public sealed record McpUsuario(string Alias, short Numero, string Login, bool EsRoot);
