/*
 * Registers search services based on whether a Typesense URL is configured. Without one, it
 * registers a stub catalog search and a no-op core search, then returns early. With one, it builds
 * a single Typesense node from the URL, registers the Typesense-backed catalog and core search
 * plus an availability service, and adds two background sync processes.
 */
using SabioAPI.Services.Despliegue;
using SabioAPI.Services.Search;
using Serilog;
using Typesense.Setup;

namespace SabioAPI.Extensions;

public static class TypesenseServiceCollectionExtensions
{
    public static IServiceCollection AddTypesenseSearchServices(this IServiceCollection services, IConfiguration configuration)
    {
        string? url = configuration["Settings:SabioIA:Typesense:Url"];
        string? apiKey = configuration["Settings:SabioIA:Typesense:ApiKey"];

        // A blank or whitespace URL counts as unset, whatever the API key holds.
        if (string.IsNullOrWhiteSpace(url))
        {
            // Sin config: registrar el stub para que la app arranque igual.
            Log.Warning(
                "[Typesense] Sin URL configurada, usando stub. Búsqueda por texto usará V_CATALOGO con DESCRI.");
            services.AddSingleton<ICatalogoSearchService, CatalogoSearchServiceStub>();
            services.AddSingleton<ICoreSearchService, CoreSearchNoopService>();
            return services;
        }

        Uri uri = new Uri(url);

        services.AddTypesenseClient(config =>
        {
            config.ApiKey = apiKey ?? string.Empty;
            config.Nodes = new List<Node>
            {
                new Node(uri.Host, uri.Port.ToString(), uri.Scheme)
            };
        }, false);

        services.AddSingleton<ICatalogoSearchService, TypesenseCatalogoService>();
        services.AddSingleton<ICoreSearchService, TypesenseCoreService>();
        services.AddSingleton<ITypesenseAvailability, TypesenseAvailabilityService>();

        // Sincronización en segundo plano.
        services.AddProcesoDeFondo<CatalogoSyncHostedService>(DondeCorre.Procesos);
        services.AddProcesoDeFondo<CoreSyncHostedService>(DondeCorre.Procesos);

        Log.Warning(
            "[Typesense] Servicios registrados (CatalogoSyncHostedService activo): URL={Url}",
            url);

        return services;
    }
}
