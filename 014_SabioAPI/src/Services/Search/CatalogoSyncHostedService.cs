/*
 * Background job that rebuilds the catalogue search index for each alias listed under
 * Settings:SabioIA:Typesense:AliasesPreIndex. At start it checks Typesense availability once,
 * stops for good if it is down, then force-reindexes the aliases one after another. When
 * RefreshIntervalMinutes is above zero it then loops: wait the interval, recheck availability, and
 * force-reindex again, skipping that cycle if Typesense is down. An indexing error on one alias is
 * logged and the next alias still runs.
 */
using Microsoft.Extensions.Options;
using Serilog;

namespace SabioAPI.Services.Search;

public class CatalogoSyncHostedService : BackgroundService
{
    private readonly ICatalogoSearchService      _search;
    private readonly ITypesenseAvailability      _typesenseAvailability;
    private readonly IConfiguration              _config;

    public CatalogoSyncHostedService(
        ICatalogoSearchService         searchService,
        ITypesenseAvailability         typesenseAvailability,
        IConfiguration                 configuration)
    {
        _search                = searchService;
        _typesenseAvailability = typesenseAvailability;
        _config                = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A missing section and an empty list both end the job for the life of the process;
        // nothing retries later.
        var aliases = _config
            .GetSection("Settings:SabioIA:Typesense:AliasesPreIndex")
            .Get<List<string>>();

        if (aliases == null || aliases.Count == 0)
        {
            Log.Warning("[CatalogoSync] Sin aliases configurados en AliasesPreIndex, omitiendo indexación");
            return;
        }

        // A missing key defaults to 0, which turns off periodic refresh after the startup pass;
        // with 15, each refresh starts 15 minutes after the previous pass finished.
        var refreshIntervalMinutes = _config.GetValue<int>(
            "Settings:SabioIA:Typesense:RefreshIntervalMinutes", 0);

        // Unlike inside the loop below, Typesense being down here returns for good, so no periodic
        // refresh is ever scheduled.
        var available = await _typesenseAvailability.CheckAsync(stoppingToken);
        if (!available)
            return;

        // ForceReindex: reconstruye la colección contra el SP actual (la carpeta
        // de imágenes y la vigencia dejaron de ser invariables por alias).
        Log.Warning("[CatalogoSync] Iniciando reindex forzado al arranque de {Count} alias(es): {Aliases}. RefreshIntervalMinutes={Interval}",
            aliases.Count, string.Join(", ", aliases), refreshIntervalMinutes);

        await IndexarAliasesAsync(aliases, stoppingToken, forceReindex: true);

        if (refreshIntervalMinutes <= 0)
        {
            Log.Warning("[CatalogoSync] Reindex al arranque completado. Sin refresco periódico (RefreshIntervalMinutes=0).");
            return;
        }

        Log.Warning("[CatalogoSync] Refresco periódico activo: cada {Interval} min", refreshIntervalMinutes);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Cancellation during the wait throws out of ExecuteAsync instead of reaching the
            // break on the next line.
            await Task.Delay(TimeSpan.FromMinutes(refreshIntervalMinutes), stoppingToken);
            if (stoppingToken.IsCancellationRequested) break;

            var stillAvailable = await _typesenseAvailability.CheckAsync(stoppingToken);
            if (!stillAvailable)
                continue;

            Log.Warning("[CatalogoSync] Iniciando refresco periódico (cada {Interval} min)", refreshIntervalMinutes);
            await IndexarAliasesAsync(aliases, stoppingToken, forceReindex: true);
            Log.Warning("[CatalogoSync] Refresco periódico completado");
        }
    }

    /// <summary>
    /// Aliases run in sequence; each exception is caught so later aliases still index, and
    /// cancellation stops the loop before the next alias.
    /// </summary>
    private async Task IndexarAliasesAsync(List<string> aliases, CancellationToken stoppingToken, bool forceReindex)
    {
        foreach (var alias in aliases)
        {
            if (stoppingToken.IsCancellationRequested)
                break;
            try
            {
                Log.Warning("[CatalogoSync] Indexando alias={Alias} forceReindex={ForceReindex}", alias, forceReindex);
                await _search.EnsureIndexedAsync(alias, stoppingToken, forceReindex);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CatalogoSync] Error en indexación alias={Alias}, continuando", alias);
            }
        }
    }
}
