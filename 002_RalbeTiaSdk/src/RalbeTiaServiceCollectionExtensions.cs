/*
 * Registers the SDK's services in a dependency-injection container from one options callback and
 * two root paths. The RalbeTiaOptions set by the callback feed the Anthropic options, the OpenAI
 * and xAI named HTTP clients and the document corpus, and are read only when those are resolved.
 * Per-turn services are scoped, while the corpus, metrics store, MCP tool source, catalogs and
 * pending-choice store are singletons shared across turns. The scoped AgentToolRegistry gathers
 * every IAgentTool registered here together with each IDynamicToolSource.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Docs;
using RalbeTia.Sdk.Init;
using RalbeTia.Sdk.Mcp;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Persistence;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Providers.Anthropic;
using RalbeTia.Sdk.Skills;
using RalbeTia.Sdk.Specialists;
using RalbeTia.Sdk.Tools;
using RalbeTia.Sdk.Tools.BuiltIn;

namespace RalbeTia.Sdk;

public static class RalbeTiaServiceCollectionExtensions
{
    public static IServiceCollection AddRalbeTiaSdk(
        this IServiceCollection services,
        Action<RalbeTiaOptions> configure,
        string contentRootPath,
        string metricsRootPath)
    {
        services.Configure(configure);

        services.AddOptions<AnthropicOptions>().Configure<IOptions<RalbeTiaOptions>>((ant, agents) =>
        {
            ant.ApiKey = agents.Value.AnthropicApiKey;
            ant.BaseUrl = agents.Value.AnthropicBaseUrl;
            // The request timeout is the wall-clock budget plus one minute, for example 300
            // seconds of budget gives 360, with no lower floor here.
            ant.TimeoutSeconds = agents.Value.Presupuestos.MaxWallClockSeconds + 60;
        });
        services.AddHttpClient<AnthropicModelClient>();

        services.AddHttpClient("brimetro-agents-openai", (sp, http) =>
        {
            RalbeTiaOptions o = sp.GetRequiredService<IOptions<RalbeTiaOptions>>().Value;
            http.BaseAddress = new Uri(o.OpenAIBaseUrl.TrimEnd('/') + "/");
            // The timeout is floored at 30 seconds, so a budget of -100 gives -40 and is raised to
            // 30.
            http.Timeout = TimeSpan.FromSeconds(Math.Max(30, o.Presupuestos.MaxWallClockSeconds + 60));
        });
        services.AddHttpClient("brimetro-agents-xai", (sp, http) =>
        {
            RalbeTiaOptions o = sp.GetRequiredService<IOptions<RalbeTiaOptions>>().Value;
            http.BaseAddress = new Uri(o.XaiBaseUrl.TrimEnd('/') + "/");
            http.Timeout = TimeSpan.FromSeconds(Math.Max(30, o.Presupuestos.MaxWallClockSeconds + 60));
        });
        // TryAdd leaves in place any resolver the host registered earlier.
        services.TryAddScoped<IAgentOptionsResolver, DefaultAgentOptionsResolver>();
        services.AddScoped<RoutingModelClient>();
        // Both service types resolve to the same instance within a scope.
        services.AddScoped<IModelClient>(sp => sp.GetRequiredService<RoutingModelClient>());

        services.AddSingleton(sp =>
        {
            RalbeTiaOptions o = sp.GetRequiredService<IOptions<RalbeTiaOptions>>().Value;
            // Rooted directories are kept as given, and relative ones such as "docs" are combined
            // with contentRootPath.
            IEnumerable<string> dirAbs = o.CorpusDirectorios.Select(d =>
                Path.IsPathRooted(d) ? d : Path.Combine(contentRootPath, d));
            return new DocCorpus(dirAbs, o.CorpusExtensiones);
        });
        // Resolves to the same singleton DocCorpus rather than a second instance.
        services.AddSingleton<IDocCorpus>(sp => sp.GetRequiredService<DocCorpus>());

        services.AddSingleton<IAgentTurnMetricsStore>(sp =>
            new JsonlAgentTurnMetricsStore(metricsRootPath, sp.GetService<Microsoft.Extensions.Logging.ILogger<JsonlAgentTurnMetricsStore>>()));

        // The MCP client has a fixed two-minute timeout that does not depend on the budget.
        services.AddHttpClient("brimetro-agents-mcp", http => { http.Timeout = TimeSpan.FromMinutes(2); });
        services.AddSingleton<McpDynamicToolSource>();
        services.AddSingleton<IDynamicToolSource>(sp => sp.GetRequiredService<McpDynamicToolSource>());

        services.AddScoped<IAgentTool, GrepDocsTool>();
        services.AddScoped<IAgentTool, LeerDocTool>();
        services.AddScoped<IAgentTool, DocMapTool>();
        services.AddScoped<IAgentTool, CasosDeUsoTool>();
        services.AddScoped<IAgentTool, EsquemaTablaTool>();
        services.AddSingleton<LogicaDeLaBase>();
        services.AddScoped<IAgentTool, BaseGrepTool>();
        services.AddScoped<IAgentTool, BaseLeerTool>();
        services.AddScoped<IAgentTool, SqlReadOnlyTool>();
        services.AddScoped<IAgentTool, LlamarSpecialistTool>();
        services.AddScoped<IAgentTool, LanzarAgentesTool>();
        services.AddScoped<IAgentTool, SkillTool>();

        services.AddSingleton<IEleccionPendiente, EleccionPendienteStore>();
        services.AddScoped<IAgentTool, ElegirTool>();
        services.AddScoped<IAgentTool, TareasTool>();
        services.AddScoped<IAgentTool, LeerResultadoTool>();
        services.AddScoped<IToolHook, EscrituraEnOtraEmpresaHook>();
        services.AddScoped<IToolHook, GrabacionFallidaHook>();
        services.AddScoped<ITurnClosureGuard, GrabacionFallidaGuard>();

        services.AddSingleton<BitacoraDeEspecialistas>();
        services.AddSingleton<SpecialistRegistry>();
        services.AddSingleton<SkillCatalog>();
        services.AddScoped<InvestigationEngine>();
        services.AddScoped<SpecialistRunner>();

        // Every IAgentTool registration above ends up in this registry, so a new tool needs only
        // its own AddScoped line.
        services.AddScoped(sp => new AgentToolRegistry(
            sp.GetServices<IAgentTool>(),
            sp.GetServices<IDynamicToolSource>()));

        services.AddScoped<TurnInitializer>();
        services.AddScoped<TurnAttachmentReader>();

        services.AddScoped<AgentTurnRunner>();

        // The same collection is returned so that further registrations can be chained.
        return services;
    }
}
