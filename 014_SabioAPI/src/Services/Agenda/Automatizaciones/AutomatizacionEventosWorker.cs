using Comunes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// El motor de los disparadores por evento: lee la cola de <see cref="AutomatizacionEscuchas"/> y le entrega
/// los eventos, juntados por empresa, a las automatizaciones que los oyen; y avanza el cursor de LOGS de las
/// empresas que escuchan grabaciones o fallas, que publica en esa misma cola.
/// </summary>
public sealed class AutomatizacionEventosWorker : BackgroundService
{
    // Espera del primer vistazo, con el backend todavía levantándose.
    private static readonly TimeSpan Demora = TimeSpan.FromSeconds(20);

    // Cada cuánto se leen los LOGS nuevos.
    private static readonly TimeSpan CadaLogs = TimeSpan.FromSeconds(10);

    // Cuántos eventos se juntan, a lo sumo, en una entrega.
    private const int PorEntrega = 200;

    private readonly IServiceScopeFactory _scopes;
    private readonly AutomatizacionEscuchas _escuchas;
    private readonly AutomatizacionCursorLogs _cursor;

    public AutomatizacionEventosWorker(IServiceScopeFactory scopes, AutomatizacionEscuchas escuchas, AutomatizacionCursorLogs cursor)
    {
        _scopes = scopes;
        _escuchas = escuchas;
        _cursor = cursor;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(Demora, stoppingToken);
            await Task.WhenAll(LogsAsync(stoppingToken), EventosAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task LogsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            foreach (string alias in _escuchas.EmpresasConLogs())
            {
                try
                {
                    await _cursor.AvanzarAsync(alias, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "Automatizaciones: no se pudieron leer los LOGS de {Alias}", alias);
                }
            }
            await Task.Delay(CadaLogs, ct);
        }
    }

    private async Task EventosAsync(CancellationToken ct)
    {
        var cola = _escuchas.Cola;
        while (await cola.WaitToReadAsync(ct))
        {
            var juntados = new List<AutomatizacionEvento>();
            while (juntados.Count < PorEntrega && cola.TryRead(out var evento))
                juntados.Add(evento);

            // Cada empresa recibe los suyos en el orden en que llegaron.
            foreach (var deEmpresa in juntados.GroupBy(e => e.Alias, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using var scope = _scopes.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<IAutomatizacionesService>()
                        .AtenderEventosAsync(deEmpresa.Key, deEmpresa.ToList(), ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Automatizaciones: no se pudieron atender {Cantidad} eventos de {Alias}", deEmpresa.Count(), deEmpresa.Key);
                }
            }
        }
    }
}
