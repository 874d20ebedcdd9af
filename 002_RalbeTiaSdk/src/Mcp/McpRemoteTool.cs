using System.Text.Json.Nodes;

namespace RalbeTia.Sdk.Mcp;

/// <summary>Una tool que declara un servidor MCP en <c>tools/list</c>.</summary>
public sealed record McpRemoteTool(string Name, string? Description, JsonObject InputSchema);
