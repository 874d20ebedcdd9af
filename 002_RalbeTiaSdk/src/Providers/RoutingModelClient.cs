using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Providers.Anthropic;
using RalbeTia.Sdk.Providers.OpenAICompatible;

namespace RalbeTia.Sdk.Providers;

/// <summary>
/// Despachador de proveedores: lee el modelo que pide cada request y le manda el pedido al proveedor
/// que sirve ese modelo (Anthropic, OpenAI o xAI), con su endpoint y su clave. Hay un solo
/// <see cref="IModelClient"/> en el contenedor y por debajo viven tres.
///
/// La clave sale del proveedor del modelo, no de la instancia: una razón quiere a Opus y otra a
/// Sonnet, y cada una paga la suya. Una empresa nunca paga la del servidor: si le falta la de un
/// proveedor, la excepción dice cuál le falta a la empresa; la del servidor es de lo que corre
/// sin empresa.
/// </summary>
public sealed class RoutingModelClient : IModelClient
{
    private readonly RalbeTiaOptions _settings;
    private readonly Lazy<IModelClient> _anthropic, _openai, _xai;

    public RoutingModelClient(
        IAgentOptionsResolver options,
        IHttpClientFactory httpFactory,
        AnthropicModelClient anthropic,
        IOptions<AnthropicOptions> anthropicOptions)
    {
        // Settings are read once, so a client keeps the options current at construction for its
        // whole life.
        var settings = options.Current;
        _settings = settings;
        // el registrado acompaña a la clave registrada; con otra clave se arma uno propio
        _anthropic = new(() => string.Equals(settings.AnthropicApiKey, anthropicOptions.Value.ApiKey, StringComparison.Ordinal)
            ? anthropic
            : new AnthropicModelClient(httpFactory.CreateClient("AnthropicModelClient"), Options.Create(
                new AnthropicOptions
                {
                    ApiKey = settings.AnthropicApiKey,
                    BaseUrl = settings.AnthropicBaseUrl,
                    ApiVersion = anthropicOptions.Value.ApiVersion,
                    TimeoutSeconds = anthropicOptions.Value.TimeoutSeconds
                })));
        _xai = new(() => new OpenAICompatibleModelClient(
            httpFactory.CreateClient("brimetro-agents-xai"), settings.ToCompatibleOptions("xai")));
        _openai = new(() => new OpenAICompatibleModelClient(
            httpFactory.CreateClient("brimetro-agents-openai"), settings.ToCompatibleOptions("openai")));
    }

    /// <summary>El proveedor que resuelven los ajustes.</summary>
    public string ProviderName => _settings.ResolveProvider();

    public async IAsyncEnumerable<ModelStreamEvent> StreamAsync(
        ModelRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // modelo desconocido → el por defecto o su respaldo, y el esfuerzo que le toca (antes que
        // el despacho: el proveedor del pedido sale del modelo ya resuelto)
        var modeloEfectivo = _settings.ModeloEfectivo(request.Model);
        // The fallback effort is applied only when the model was replaced, so an explicit request
        // keeps its own ThinkingEffort.
        if (!string.Equals(modeloEfectivo, request.Model, StringComparison.Ordinal))
        {
            // The request is mutated in place, so the caller sees the resolved model after
            // streaming starts.
            request.Model = modeloEfectivo;
            if (!string.IsNullOrWhiteSpace(_settings.Modelos.EsfuerzoRespaldo))
                request.ThinkingEffort = _settings.Modelos.EsfuerzoRespaldo.Trim();
        }

        // Routing uses the resolved model; choosing before resolution could send a fallback model
        // to the wrong provider.
        var client = Elegir(request.Model);
        await foreach (var evento in client.StreamAsync(request, cancellationToken).ConfigureAwait(false))
            yield return evento;
    }

    private IModelClient Elegir(string modelo)
    {
        var proveedor = _settings.ProveedorPara(modelo);
        // The missing-key check runs at dispatch time, so the error names the provider and model
        // actually in use.
        if (!_settings.TieneClave(proveedor))
            // que el mensaje diga de cuál llave se habla
            throw new ModelProviderException(
                $"Falta la clave de {proveedor} para usar el modelo «{modelo}»: la de la empresa (una empresa nunca usa la del " +
                $"servidor; la del servidor, { proveedor switch { "anthropic" => "Settings:SabioIA:Agents:AnthropicApiKey", "xai" => "Settings:SabioIA:Agents:XaiApiKey", _ => "Settings:SabioIA:OpenAIApiKey" } }, es de lo que corre sin empresa) o elegí un modelo de un proveedor que tenga clave.");
        // Any provider other than anthropic or xai, including unknown names, falls through to the
        // OpenAI client.
        return proveedor switch
        {
            "anthropic" => _anthropic.Value,
            "xai" => _xai.Value,
            _ => _openai.Value
        };
    }
}
