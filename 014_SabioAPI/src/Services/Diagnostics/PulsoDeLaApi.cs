using System.Diagnostics;
using Comunes;
using Microsoft.Extensions.Hosting;

namespace SabioAPI.Services.Diagnostics;

/// <summary>
/// Toma el pulso del proceso: un latido por segundo que, si llega tarde, es que el pool de hilos está
/// trabado (pedidos bloqueando hilos). Cuando el atraso pasa de <see cref="Atraso"/> lo deja en el log,
/// con los hilos del pool y los pedidos en curso, a lo sumo una vez por <see cref="EntreAvisos"/>.
/// </summary>
public sealed class PulsoDeLaApi : BackgroundService
{
    private static readonly TimeSpan Latido = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan Atraso = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan EntreAvisos = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DateTime ultimoAviso = DateTime.MinValue;
        var reloj = new Stopwatch();
        while (!stoppingToken.IsCancellationRequested)
        {
            reloj.Restart();
            try { await Task.Delay(Latido, stoppingToken); }
            catch (OperationCanceledException) { return; }

            TimeSpan atraso = reloj.Elapsed - Latido;
            if (atraso < Atraso || DateTime.UtcNow - ultimoAviso < EntreAvisos) continue;
            ultimoAviso = DateTime.UtcNow;

            ThreadPool.GetAvailableThreads(out int hilosLibres, out _);
            ThreadPool.GetMaxThreads(out int hilosMax, out _);
            MyLogger.logger.Warning(
                "Pulso de la API: el latido llegó {Atraso:0.0} s tarde. Hilos del pool: {Hilos} ocupados de {HilosMax} ({Pendientes} trabajos en espera); pedidos en curso: {Pedidos}",
                atraso.TotalSeconds, hilosMax - hilosLibres, hilosMax, ThreadPool.PendingWorkItemCount,
                ConsultasEnCurso.PedidosEnCurso().Count);
        }
    }
}
