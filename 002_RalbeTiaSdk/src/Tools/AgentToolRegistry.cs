namespace RalbeTia.Sdk.Tools;

public sealed class AgentToolRegistry
{
    private readonly Dictionary<string, IAgentTool> _tools;
    private readonly IReadOnlyList<IDynamicToolSource> _dynamicSources;

    public AgentToolRegistry(
        IEnumerable<IAgentTool> tools,
        IEnumerable<IDynamicToolSource>? dynamicSources = null)
    {
        // Names compare ordinally, so case matters; ToDictionary throws on two static tools with
        // the same name, unlike the dynamic merge below.
        _tools = tools.ToDictionary(t => t.Descriptor.Name, StringComparer.Ordinal);
        // A null source list becomes empty, so EnsureDynamicToolsAsync can always iterate.
        _dynamicSources = dynamicSources?.ToList() ?? new List<IDynamicToolSource>();
    }

    /// <summary>
    /// Incorpora al registro las tools que aportan los orígenes dinámicos. Una tool cuyo
    /// nombre ya está registrado no se pisa.
    /// </summary>
    public async Task EnsureDynamicToolsAsync(CancellationToken cancellationToken)
    {
        foreach (IDynamicToolSource source in _dynamicSources)
        {
            // Sources are awaited one after another in list order, so an earlier source wins a
            // name clash with a later one.
            IReadOnlyList<IAgentTool> dinamicas = await source.GetToolsAsync(cancellationToken).ConfigureAwait(false);
            foreach (IAgentTool tool in dinamicas)
                _tools.TryAdd(tool.Descriptor.Name, tool);
        }
    }

    /// <summary>
    /// Capacidades declaradas por las tools del registro, para que el escenario sepa qué
    /// conceder. Si una capacidad no la declara ninguna tool, no aparece.
    /// </summary>
    public IReadOnlyCollection<string> RequiredCapabilities =>
        _tools.Values.Select(t => t.Descriptor.RequiredCapability)
            .Where(c => !string.IsNullOrEmpty(c))
            .Select(c => c!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// A tool with no required capability is always included; the result is sorted by name so the
    /// toolset order is stable across turns.
    /// </summary>
    public IReadOnlyList<IAgentTool> BuildTurnToolset(IReadOnlySet<string> grantedCapabilities)
    {
        return _tools.Values
            .Where(t => t.Descriptor.RequiredCapability is null
                     || grantedCapabilities.Contains(t.Descriptor.RequiredCapability))
            .OrderBy(t => t.Descriptor.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Tools registradas que el escenario NO expone, con la capacidad que les faltó. Las que
    /// no declaran capacidad están siempre; esto sólo lista las que están apagadas.
    /// </summary>
    public IReadOnlyList<(string Tool, string Capacidad)> ListDenied(
        IReadOnlySet<string> grantedCapabilities)
    {
        // The complement of BuildTurnToolset: together they cover every registered tool exactly
        // once.
        return _tools.Values
            .Where(t => t.Descriptor.RequiredCapability is not null
                     && !grantedCapabilities.Contains(t.Descriptor.RequiredCapability))
            .Select(t => (Tool: t.Descriptor.Name, Capacidad: t.Descriptor.RequiredCapability!))
            .OrderBy(x => x.Tool, StringComparer.Ordinal)
            .ToList();
    }

    public IAgentTool? Find(string name)
    {
        // Returns null for an unknown name instead of throwing.
        return _tools.GetValueOrDefault(name);
    }
}
