using System.Net;

namespace RalbeTia.Sdk.Providers;

/// <summary>
/// Envío HTTP con reintento inteligente, compartido por los tres clientes. Reintenta las fallas
/// de red, el 429, los 5xx y el 529 de Anthropic (todos del lado del que las manda —limite por
/// minuto, "servidor ocupado"—, no de la plata); reintenta con espera exponencial, o con el
/// Retry-After si el proveedor lo manda; y NO gasta en las que no pasan jamás (el 429 de cuota
/// agotada, que dice insufficient_quota).
/// Se usa solo en la llamada inicial, antes de empezar a leer el stream: en medio de uno no se puede.
/// </summary>
public static class ProviderHttp
{
    private static readonly TimeSpan EsperaMaxima = TimeSpan.FromSeconds(20);
    private const int Reintentos = 3;

    /// <param name="armar">Crea el pedido (uno nuevo por intento).</param>
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient http, Func<HttpRequestMessage> armar, CancellationToken cancellationToken)
    {
        // Attempts 0 to 3 give at most four sends; each attempt builds a fresh request because a
        // sent HttpRequestMessage cannot be sent again.
        for (var intento = 0; ; intento++)
        {
            HttpResponseMessage? response;
            using (var request = armar())
            {
                try
                {
                    response = await http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException) when (intento < Reintentos)
                {
                    // Network failures wait 1s, 2s, then 4s plus up to 400 ms of jitter; the
                    // fourth failure propagates.
                    await Task.Delay(Espera(intento, null), cancellationToken).ConfigureAwait(false);
                    continue;
                }
            }

            // Any non-transient status, such as 400 or 401, goes straight back to the caller, and
            // so does the last attempt's response whatever its status.
            if (response.IsSuccessStatusCode || intento >= Reintentos || !EsPasajero(response.StatusCode))
                return response;

            // el 429 de cuota agotada dice insufficient_quota en el cuerpo y no mejora con esperar
            if (response.StatusCode == HttpStatusCode.TooManyRequests
                && (await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))
                    .Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase))
                return response;   // cuota agotada: el reintento solo le gasta al que cobra por llamada

            // Only a delta Retry-After is honoured; a date form falls back to the exponential
            // wait, and either is capped at twenty seconds.
            var espera = Espera(intento, response.Headers.RetryAfter?.Delta);
            // The failed response is disposed before waiting so its connection returns to the
            // pool.
            response.Dispose();
            await Task.Delay(espera, cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool EsPasajero(HttpStatusCode status) => status is
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError
        or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
        || status == (HttpStatusCode)529;

    /// Del servicio que pide esperar, o exponencial con un poquito de jitter; techo de veinte
    /// segundos: atrás del usuario, que también espera.
    private static TimeSpan Espera(int intento, TimeSpan? pedida)
    {
        // For attempt 2 this is 4000 ms plus 0–399 ms of jitter.
        var espera = pedida
            ?? TimeSpan.FromMilliseconds(1000 * Math.Pow(2, intento) + Random.Shared.Next(0, 400));
        return espera > EsperaMaxima ? EsperaMaxima : espera;
    }
}
