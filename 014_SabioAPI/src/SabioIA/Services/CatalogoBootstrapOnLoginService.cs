using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SabioAPI.Services.Search;

namespace SabioAPI.SabioIA.Services;

/// <summary>
/// Implementación in-memory de <see cref="ICatalogoBootstrapOnLoginService"/>.
/// <para>
/// Mantiene un <see cref="ConcurrentDictionary{TKey,TValue}"/> con los alias ya disparados
/// durante la vida del proceso. Cuando llega una señal:
/// </para>
/// <list type="number">
///   <item>
///     <description>Filtra por <c>Settings:SabioIA:Typesense:AliasesPreIndex</c>: si el alias
///     no está en la lista, no hacemos nada.</description>
///   </item>
///   <item>
///     <description>Intenta agregar el alias al set. Si ya estaba, no hacemos nada
///     (idempotente per-proceso).</description>
///   </item>
///   <item>
///     <description>Si es nuevo, lanza <see cref="Task.Run(System.Func{System.Threading.Tasks.Task})"/>
///     que crea un scope propio y llama
///     <c>ICatalogoSearchService.EnsureIndexedAsync(alias, default, forceReindex: false)</c>.</description>
///   </item>
///   <item>
///     <description>Si el bootstrap falla, remueve al alias del set de "ya disparados" para que
///     el próximo login reintente, y loguea el error.</description>
///   </item>
/// </list>
/// <para>
/// La tarea desacoplada es necesaria porque el login no debería esperar a que termine el
/// bootstrap.
/// </para>
/// </summary>
public sealed class CatalogoBootstrapOnLoginService : ICatalogoBootstrapOnLoginService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IConfiguration _config;

    /// <summary>
    /// Set de alias ya disparados desde el último arranque. Si una tarea está corriendo (o ya
    /// terminó OK), volver a llamar no hace nada. Si el bootstrap falla, el alias se quita
    /// (ver <see cref="TriggerForAlias"/>).
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _disparados =
        new(StringComparer.OrdinalIgnoreCase);

    public CatalogoBootstrapOnLoginService(IServiceProvider serviceProvider, IConfiguration config)
    {
        _serviceProvider = serviceProvider;
        _config = config;
    }

    /// <inheritdoc />
    public void TriggerForAlias(string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
            return;

        // Solo se dispara el bootstrap para los alias configurados en AliasesPreIndex.
        var aliasesPreIndex = _config.GetSection("Settings:SabioIA:Typesense:AliasesPreIndex")
                                     .Get<List<string>>() ?? new List<string>();

        if (!aliasesPreIndex.Any(a => string.Equals(a, alias, StringComparison.OrdinalIgnoreCase)))
        {
            Log.Debug(
                "[CatalogoBootstrapOnLogin] alias={Alias} no está en AliasesPreIndex, omitiendo",
                alias);
            return;
        }

        // The key is lowercased so that "ABC" and "abc" count as the same alias.
        if (!_disparados.TryAdd(alias.ToLowerInvariant(), 1))
        {
            Log.Debug(
                "[CatalogoBootstrapOnLogin] alias={Alias} ya fue disparado en esta sesión de la API, omitiendo",
                alias);
            return;
        }

        Log.Information(
            "[CatalogoBootstrapOnLogin] Encolando bootstrap en background para alias={Alias} (forceReindex=false)",
            alias);

        // Console.WriteLine además del log, por si Serilog está apagado
        // y aun así queremos ver que el disparo ocurrió en stdout.
        Console.WriteLine($"[CatalogoBootstrapOnLogin] Disparado alias={alias}");

        // Task.Run con scope propio: el ServiceProvider de _serviceProvider es compartido, pero
        // el ICatalogoSearchService es Scoped. Crear un scope aquí nos garantiza que no reutilizamos
        // una instancia que ASP.NET Core esté a punto de disposar al cerrar el request que la creó.
        _ = Task.Run(async () =>
        {
            try
            {
                // The scope is disposed when the indexing work finishes or fails.
                using var scope = _serviceProvider.CreateScope();
                var search = scope.ServiceProvider.GetRequiredService<ICatalogoSearchService>();

                // forceReindex=false: no se fuerza un reindex.
                await search.EnsureIndexedAsync(alias, CancellationToken.None, false);

                Log.Information(
                    "[CatalogoBootstrapOnLogin] Bootstrap completado para alias={Alias}",
                    alias);
            }
            catch (Exception ex)
            {
                // Limpiamos el flag para permitir reintento en el próximo login: si Typesense estaba
                // caído en este momento y arranca después, queremos que el siguiente login lo intente
                // de nuevo en lugar de quedarnos sin indexar.
                _disparados.TryRemove(alias.ToLowerInvariant(), out _);

                Log.Error(ex,
                    "[CatalogoBootstrapOnLogin] Falló bootstrap para alias={Alias}, se permitirá reintento",
                    alias);
            }
        });
    }
}
