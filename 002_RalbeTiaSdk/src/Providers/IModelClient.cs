namespace RalbeTia.Sdk.Providers;

/// <summary>
/// Un proveedor de modelos visto desde el bucle del agente: recibe un <see cref="ModelRequest"/>
/// neutral y devuelve el stream de eventos, también neutral, que termina con
/// <see cref="ModelStreamEvent.MessageCompleted"/>.
/// </summary>
public interface IModelClient
{
    /// <summary>Nombre corto del proveedor ("anthropic", "openai", "xai").</summary>
    string ProviderName { get; }

    IAsyncEnumerable<ModelStreamEvent> StreamAsync(ModelRequest request, CancellationToken cancellationToken);
}
