using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// La vía por la que se confirman los cobros cuando el cliente cierra la ventana
/// de retorno.
///
/// Cada cierto tiempo relee los cobros en espera y los acredita si el pago ya llegó.
/// </summary>
public sealed class CrmCobrosVigia : BackgroundService
{
    private static readonly TimeSpan Intervalo = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Antigüedad máxima de un cobro en espera para que la vigía lo siga releyendo.
    /// </summary>
    private static readonly TimeSpan Ventana = TimeSpan.FromDays(3);

    private const int TopePorVuelta = 60;

    private readonly IServiceScopeFactory _scopes;
    private readonly CrmCobrosRegistro _registro;

    public CrmCobrosVigia(IServiceScopeFactory scopes, CrmCobrosRegistro registro)
    {
        _scopes = scopes;
        _registro = registro;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var reloj = new PeriodicTimer(Intervalo);

        while (await reloj.WaitForNextTickAsync(stoppingToken))
        {
            // Only pending charges created within the last three days, newest first, capped at 60
            // per round, so one round stays bounded.
            var cobros = _registro.EsperandoTodos(DateTime.Now - Ventana)
                .OrderByDescending(c => c.Cobro.Creado)
                .Take(TopePorVuelta)
                .ToList();

            foreach (var (alias, cobro) in cobros)
            {
                try
                {
                    // A new scope for each charge keeps scoped services from living past a single
                    // crediting.
                    await using var scope = _scopes.CreateAsyncScope();
                    var servicio = scope.ServiceProvider.GetRequiredService<ICrmCobrosService>();
                    await servicio.AcreditarAsync(alias, cobro.Id, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // La próxima vuelta lo reintenta.
                    Comunes.MyLogger.logger.Warning(
                        ex, "[CRM-Cobros] La vigía no pudo releer la orden {Orden} de {Alias}", cobro.Id, alias);
                }
            }
        }
    }
}
