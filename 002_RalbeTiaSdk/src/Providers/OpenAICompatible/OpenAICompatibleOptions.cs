namespace RalbeTia.Sdk.Providers.OpenAICompatible;

/// <summary>Endpoint, clave y forma de la API de un proveedor compatible con OpenAI (OpenAI, xAI).</summary>
public sealed class OpenAICompatibleOptions
{
    /// <summary>Nombre corto del proveedor ("openai", "xai").</summary>
    public string ProviderName { get; set; } = "openai";

    public string BaseUrl { get; set; } = "https://api.openai.com/v1/";

    public string ApiKey { get; set; } = string.Empty;

    public int TimeoutSeconds { get; set; } = 120;

    /// <summary>Si el proveedor acepta <c>reasoning_effort</c>.</summary>
    public bool SupportsReasoningEffort { get; set; } = true;

    /// <summary>Si se usa la Responses API en vez de chat-completions.</summary>
    public bool UsarResponsesApi { get; set; }
}
