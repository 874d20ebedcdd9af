namespace RalbeTia.Sdk.Mcp;

/// <summary>El servidor MCP no se dejó consultar; el mensaje, en español, es para el agente.</summary>
public sealed class McpException : Exception
{
    public McpException(string message) : base(message)
    {
    }

    public McpException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
