/*
 * Warms FastReport synchronously when the host starts. Any failure is only logged as a warning and
 * startup continues; the first export then retries the warmup through EnsureReady.
 */
using Comunes;
using Microsoft.Extensions.Hosting;
using SabioAPI.Tools;

namespace SabioAPI.Tools;

public sealed class FastReportWarmupHostedService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            FastReportRuntime.EnsureReady();
        }
        catch (Exception error)
        {
            MyLogger.logger.Warning("FastReport warmup al arrancar: " + error.Message);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
