using Comunes;
using Microsoft.Extensions.Options;

namespace SabioAPI.Services.Search;

/// <summary>
/// Indexa todas las entidades maestras (Core) al arranque y, mientras Typesense
/// siga disponible, repite la sincronización completa cada
/// <see cref="RefreshIntervalMinutes"/>. Si Typesense deja de responder, el
/// ciclo sigue corriendo pero saltea la indexación hasta que vuelva a estar
/// disponible.
/// </summary>
public sealed class CoreSyncHostedService : BackgroundService
{
    private readonly ICoreSearchService _coreSearch;
    private readonly ITypesenseAvailability _typesenseAvailability;
    private readonly IConfiguracionEmpresasService _empresasConfig;
    private const int RefreshIntervalMinutes = 60;

    public CoreSyncHostedService(
        ICoreSearchService coreSearch,
        ITypesenseAvailability typesenseAvailability,
        IConfiguracionEmpresasService empresasConfig)
    {
        _coreSearch = coreSearch;
        _typesenseAvailability = typesenseAvailability;
        _empresasConfig = empresasConfig;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first pass indexes without forcing; every later pass forces a full reindex.
        var firstPass = true;

        // Mientras Typesense siga disponible, repite la indexación completa cada
        // RefreshIntervalMinutes. Si deja de responder, no hay nada que hacer hasta
        // que vuelva; se reintenta al próximo tick.
        while (!stoppingToken.IsCancellationRequested)
        {
            // Unlike the catalogue sync, an unavailable check does not stop the loop; it simply
            // waits for the next tick.
            var available = await _typesenseAvailability.CheckAsync(stoppingToken);
            if (available)
            {
                // El ciclo periódico repite EnsureAllIndexedAsync entero. Fuerza
                // reindexar solo si ya hubo indexación al arranque.
                var aliases = _empresasConfig.ListarAliasesLogin().ToList();
                await IndexarTodosAsync(aliases, stoppingToken, forceReindex: !firstPass);
            }

            if (firstPass)
                firstPass = false;
            else if (stoppingToken.IsCancellationRequested)
                break;

            // Sixty minutes fixed; cancelling during the delay throws and ends the service.
            await Task.Delay(TimeSpan.FromMinutes(RefreshIntervalMinutes), stoppingToken);
        }
    }

    private async Task IndexarTodosAsync(List<string> aliases, CancellationToken stoppingToken, bool forceReindex)
    {
        foreach (var alias in aliases)
        {
            if (stoppingToken.IsCancellationRequested)
                break;

            // A failing alias is logged as a warning and skipped, so the remaining aliases still
            // sync.
            try
            {
                await _coreSearch.EnsureAllIndexedAsync(alias, stoppingToken, forceReindex);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex,
                    "[CoreSync] Error indexando alias={Alias}, se continúa", alias);
            }
        }
    }
}
