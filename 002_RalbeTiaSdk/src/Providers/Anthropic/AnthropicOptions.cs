namespace RalbeTia.Sdk.Providers.Anthropic;

/// <summary>Endpoint y clave de la API de mensajes de Anthropic.</summary>
public sealed class AnthropicOptions
{
    public string ApiKey { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = "https://api.anthropic.com/";

    /// <summary>Cabecera <c>anthropic-version</c>.</summary>
    public string ApiVersion { get; set; } = "2023-06-01";

    public int TimeoutSeconds { get; set; } = 600;
}
