using Microsoft.Extensions.Options;

namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// Resolver por defecto: opciones planas (IOptions de la API consumidora). Para vaults por
/// organizacion se reemplaza este servicio en el contenedor: el loop no cambia.
/// </summary>
public sealed class DefaultAgentOptionsResolver : IAgentOptionsResolver
{
    /// <summary>
    /// Value is read on every access to Current, so this resolver reflects whatever IOptions
    /// provides.
    /// </summary>
    private readonly IOptions<RalbeTiaOptions> _options;

    public DefaultAgentOptionsResolver(IOptions<RalbeTiaOptions> options)
        => _options = options;

    public RalbeTiaOptions Current => _options.Value;
}
