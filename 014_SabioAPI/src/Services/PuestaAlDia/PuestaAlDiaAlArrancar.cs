using Comunes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SabioAPI.Interfaces;
using SabioAPI.Services.Despliegue;
using SabioAPI.Services.Esquema;
using static Comunes.FuncionesComunes;
using SabioAPI.GlobalUsings;

namespace SabioAPI.Services.PuestaAlDia;

/// <summary>
/// Al arrancar la API, se pone al día —sin esperar un request de la empresa— la estructura de su
/// base, y encima se aseguran las pantallas del menú
/// (<see cref="ISistemaConfigService.AsegurarPantallasDeLaApiAsync"/>), luego los permisos
/// <c>API_PERMISO_USECASE</c> (<see cref="PermisosDelSistema.AsegurarAsync"/>) y por último el
/// historial de precios, en ese orden: si las pantallas siguen sin estar, el permiso sobre una
/// pantalla se crearía igual pero sin colgar de nada.
/// <para/>
/// Lee las empresas vía <see cref="IConfiguracionEmpresasService.ListarTodas"/>.
/// <para/>
/// Acepta un cambio a la vez por empresa, con un candado de archivo, para que dos instancias
/// arrancando una al lado de la otra no hagan la migración dos veces.
/// </summary>
public sealed class PuestaAlDiaAlArrancar : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IConfiguracionEmpresasService _empresas;
    private readonly IHostEnvironment _entorno;
    /// <summary>Pausa antes de empezar a recorrer las empresas.</summary>
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(20);

    public PuestaAlDiaAlArrancar(IServiceScopeFactory scopes, IConfiguracionEmpresasService empresas,
        IHostEnvironment entorno)
    {
        _scopes = scopes;
        _empresas = empresas;
        _entorno = entorno;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The pause is cancellable, so a shutdown during the wait leaves everything for the
            // next start.
            await Task.Delay(Espera, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return; // hasta acá no se migró: el próximo arranque lo hace
        }

        try
        {
            foreach (var empresa in _empresas.ListarTodas().Where(Corresponde))
            {
                // The cancellation check runs between companies, so a shutdown never leaves a
                // company half started.
                if (stoppingToken.IsCancellationRequested) return;

                // Un cambio a la vez por empresa: si otro proceso ya la está poniendo
                // al día, no se duplica el trabajo.
                using var candado = CandadoDeArchivo.Tomar(RutaCandado(empresa.Alias), TimeSpan.Zero, out var ocupado);
                // A null lock without ocupado set still runs the update without the lock. Only a
                // lock held by someone else skips the company.
                if (candado is null && ocupado) continue; // que lo termine el otro

                // Each company gets its own scope, so scoped services and connections are not
                // shared between companies.
                await using var scope = _scopes.CreateAsyncScope();
                var sp = scope.ServiceProvider;

                var migro = await PasoAsync(empresa, "la estructura", async ct =>
                    empresa.EsPostgres
                        ? await sp.GetRequiredService<EstructuraPostgres>().PonerAlDiaAsync(empresa, ct)
                        : await sp.GetRequiredService<EstructuraAutomatica>().PonerAlDiaAsync(empresa, ct),
                    stoppingToken);
                // The structure failed or was cancelled. Screens, permissions and prices depend on
                // it and are skipped until the next start.
                if (!migro) continue; // sin estructura, el resto no tiene sobre qué apoyarse

                // Screens come before permissions so that each permission has a screen to hang
                // from.
                await PasoAsync(empresa, "las pantallas del menú", async _ =>
                {
                    await sp.GetRequiredService<ISistemaConfigService>().AsegurarPantallasDeLaApiAsync(empresa.Alias);
                    return true;
                }, stoppingToken);

                await PasoAsync(empresa, "los permisos", _ =>
                    PermisosDelSistema.AsegurarAsync(sp.GetRequiredService<ISistemaConfigService>(), empresa.Alias),
                    stoppingToken);

                await PasoAsync(empresa, "el historial de precios", ct =>
                    sp.GetRequiredService<IVersionesService>().MigrarPreciosAsync(empresa.Alias, ct),
                    stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // apagado del host durante la puesta al día: nada que hacer
        }
        catch (Exception ex)
        {
            // el detalle ya se logueó por empresa; esto es el fallo de la recorrida misma
            MyLogger.logger.Warning(ex, "Puesta al día al arrancar: se cortó la recorrida de empresas");
        }
    }

    /// Todo lo que un paso pueda tirar queda en el log con el <i>alias</i> de la empresa, y no
    /// corta los pasos ni las empresas que siguen.
    private static async Task<bool> PasoAsync<T>(EmpresaConfig empresa, string que, Func<CancellationToken, Task<T>> paso, CancellationToken ct)
    {
        try
        {
            // The step's result is ignored. Only whether it threw counts.
            await paso(ct);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Puesta al día de {Alias}: no se pudo actualizar {Que}", empresa.Alias, que);
            return false;
        }
    }

    /// Archivo del candado de la puesta al día de una empresa.
    private static string RutaCandado(string alias) =>
        Path.Combine(PUBLIC_PATH, "estructura",
            $"{new string(alias.Where(char.IsLetterOrDigit).ToArray())}.lock");

    /// Las empresas marcadas sólo para consola o sin base no se ponen al día desde acá; en
    /// desarrollo, sólo las que tienen la base en esta máquina.
    private bool Corresponde(EmpresaConfig empresa)
        => !empresa.SoloConsola
            && !string.IsNullOrWhiteSpace(empresa.Database)
            && (!_entorno.IsDevelopment() || EsDeEstaMaquina(empresa.Server));

    private static bool EsDeEstaMaquina(string? servidor)
    {
        var s = (servidor ?? "").Trim();
        // An empty or blank server counts as local, as do loopback names and this machine's own
        // name.
        return s.Length == 0
            || s.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || s == "127.0.0.1" || s == "::1"
            || s.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }
}
