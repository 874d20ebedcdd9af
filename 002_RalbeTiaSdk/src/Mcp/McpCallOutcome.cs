namespace RalbeTia.Sdk.Mcp;

/// <summary>Lo que devolvió un <c>tools/call</c>: el texto de su contenido y si el servidor lo marcó como error.</summary>
public sealed record McpCallOutcome(string Text, bool IsError);
