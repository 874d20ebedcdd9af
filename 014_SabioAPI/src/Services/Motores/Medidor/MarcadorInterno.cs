/*
 * A missing URL, a non-success reply and an HttpRequestException all come back as a MarcaInterna
 * with Error set; other exceptions, such as cancellation, still propagate.
 */
using System.Net.Http.Json;

namespace SabioAPI.Services.Motores.Medidor;

/// <summary>
/// Cliente HTTP del servidor del marcer: manda la marca como JSON por POST a Settings:Marcer:Url
/// y devuelve el estado, la dirección y los primeros 500 caracteres de la respuesta.
/// </summary>
public class MarcadorInterno : IMarcadorInterno
{
    /// <summary>
    /// Cut-off for BodyCorto: a reply of 1,200 characters keeps characters 0 to 499.
    /// </summary>
    private const int LargoBodyCorto = 500;

    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _configuration;

    public MarcadorInterno(IHttpClientFactory http, IConfiguration configuration)
    {
        _http = http;
        _configuration = configuration;
    }

    public async Task<MarcaInterna> MarcarAsync(MarcaInternoRequest pedido, CancellationToken ct = default)
    {
        var url = _configuration["Settings:Marcer:Url"];
        // A blank or absent setting returns early without any HTTP call, and Url is not filled in.
        if (string.IsNullOrWhiteSpace(url))
            return new MarcaInterna { Error = "No está configurado el servidor del marcer (Settings:Marcer:Url)." };

        try
        {
            // The client is requested by the class name, so named-client settings registered under
            // MarcadorInterno apply; the body is read even on failure so the reply text is kept.
            using var respuesta = await _http.CreateClient(nameof(MarcadorInterno)).PostAsJsonAsync(url, pedido, ct);
            var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
            var marca = new MarcaInterna
            {
                Ok = respuesta.IsSuccessStatusCode,
                Status = (int)respuesta.StatusCode,
                Url = url,
                HrefPantalla = respuesta.Headers.Location?.ToString(),
                BodyCorto = cuerpo.Length <= LargoBodyCorto ? cuerpo : cuerpo[..LargoBodyCorto],
            };
            // Only a non-success status adds Error and the reason phrase; the other fields are
            // filled either way.
            if (!marca.Ok)
            {
                marca.Error = "El servidor del marcer rechazó la marca.";
                marca.Detalle = respuesta.ReasonPhrase;
            }
            return marca;
        }
        catch (HttpRequestException ex)
        {
            return new MarcaInterna { Error = "No se pudo llegar al servidor del marcer.", Detalle = ex.Message, Url = url };
        }
    }
}
