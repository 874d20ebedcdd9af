using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using QuataTia.DTOs.CRM;
using RalbeTia.Sdk.Configuration;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Entrega el pedido de ayuda al central configurado (POST {central}/soporte/tickets,
/// con la clave compartida en su encabezado). Sin central configurado, el ticket se
/// arma en la base propia con <see cref="SoporteSabioService"/>.
/// </summary>
public sealed class SoporteSabioCliente
{
    private readonly SoporteSabioService _soporte;
    private readonly IHttpClientFactory _http;
    private readonly IOptions<RalbeTiaOptions> _options;

    public SoporteSabioCliente(
        SoporteSabioService soporte,
        IHttpClientFactory http,
        IOptions<RalbeTiaOptions> options)
    {
        _soporte = soporte;
        _http = http;
        _options = options;
    }

    /// <summary>
    /// Arma el ticket: por el central si hay uno configurado; si no, en la base propia.
    /// </summary>
    public async Task<SoporteSabioResultadoDTO> EnviarAsync(
        SoporteSabioPedidoDTO pedido, CancellationToken ct = default)
    {
        var options = _options.Value;

        // Sin central configurado se responde de la base propia.
        if (string.IsNullOrWhiteSpace(options.CentralBaseUrl))
            return await _soporte.CrearAsync(pedido);

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, $"{options.CentralBaseUrl}{SoporteSabioCentral.Ruta}")
            {
                Content = JsonContent.Create(pedido),
            };
            // The shared key travels in this header; the central checks it with ClaveValida.
            request.Headers.Add(
                SoporteSabioCentral.Encabezado, SoporteSabioCentral.Clave);

            using var client = _http.CreateClient(SoporteSabioCentral.Cliente);
            using var response = await client.SendAsync(request, ct);

            var resultado = await response.Content
                .ReadFromJsonAsync<SoporteSabioResultadoDTO>(cancellationToken: ct);

            // A body that does not deserialize to a result is treated as no reply.
            if (resultado is null)
                return Fallo("El servicio de Sabio no respondió. Intentá de nuevo.");

            // Un error sin detalle se informa con el código de estado.
            if (!response.IsSuccessStatusCode && resultado.Error is null)
                return Fallo($"El servicio de Sabio devolvió un error ({(int)response.StatusCode}).");

            return resultado;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, becomes a failed result instead of
            // propagating to the caller.
            return Fallo($"No se pudo enviar el pedido a Sabio: {ex.Message}");
        }
    }

    private static SoporteSabioResultadoDTO Fallo(string mensaje)
        => new SoporteSabioResultadoDTO
        {
            Success = false,
            Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO { Detail = mensaje },
        };
}
