using System.Net.Http;
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.Caching.Memory;

namespace SabioAPI.RalbeTia.Consumo
{
  // Los topes por defecto de IA se ponen al arrancar y cada quince minutos. Si no se
  // pudieron poner solo se avisa; en quince minutos se vuelve a intentar.
  public sealed class CuposDeIa(ConsumoClientesService consumo) : Microsoft.Extensions.Hosting.BackgroundService
  {
    /// <summary>
    /// The period between retries; a failed run is only logged and the next attempt happens one
    /// period later.
    /// </summary>
    private static readonly TimeSpan Cada = TimeSpan.FromMinutes(15);

    private readonly ConsumoClientesService consumoClientes = consumo;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
      try {
        // Espera corta para no competir con el arranque.
        await Task.Delay(TimeSpan.FromMinutes(2), ct);

        using var reloj = new PeriodicTimer(Cada);
        do {
          try {
            // The first run happens right after the startup delay, before the first timer tick;
            // the do-while gives that.
            await this.consumoClientes.CuposPorDefectoAsync(ct);
          } catch (Exception ex) when (ex is AnthropicAdminException or HttpRequestException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested)) {
            MyLogger.logger.Warning("Consumo de IA: no se pudieron poner los cupos por defecto ({Mensaje}); se reintenta en quince minutos.", ex.Message);
          }
        } while (await reloj.WaitForNextTickAsync(ct));
      } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
        // Se está apagando el API: no hay nada que decir.
      }
    }
  }
}
