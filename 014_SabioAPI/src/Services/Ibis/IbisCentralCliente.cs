using System.Net.Http.Json;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Services.Configuration;
using SabioAPI.MinimalControllers.CRM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Ibis;

/// <summary>
/// Lo que <b>la API de este cliente</b> le pregunta a la <b>API central</b>, a su
/// <c>/ibis/central/*</c>.
///
/// Es la contracara del nivel 1: SAB107 y SAB111 corren de acá, pero el cuestionario vivo y
/// el relevamiento mandan del lado de la central, que es donde están el pack, el preseteo de
/// la demo y el registro de las implementaciones. Las minimal API de acá no le arman el
/// pedido: <b>lo reenvían</b>, que es lo que a la central le llega igual que desde un
/// navegador (su middleware de IBIS exige la clave y la IP), y devuelven lo que dijo sin
/// tocarlo. El navegador le pega a esta API; no se entera de la capa intermedia.
///
/// Las lecturas a la base del cliente (ambientes, proyectos, bases, piezas, tareas, avance)
/// no aparecen acá: son de esta misma API.
/// </summary>
public sealed class IbisCentralCliente
{
    public IbisCentralCliente(IHttpClientFactory clientes, IConfiguration configuracion, ConfiguracionRemotaCentral central)
    {
        _clientes = clientes;
        _configuracion = configuracion;
        _central = central;
    }

    /// <summary>
    /// Los encabezados con que la API central reconoce a este cliente (su <c>IbisMiddleware</c>).
    /// </summary>
    public const string EncabezadoClave = "X-Ibis-Clave";
    /// <summary>
    /// The alias header is sent only when a non-blank alias is given; the other three go on every
    /// request.
    /// </summary>
    public const string EncabezadoAlias = "X-Ibis-Alias";
    public const string EncabezadoIp = "X-Ibis-Ip";
    public const string EncabezadoServidor = "X-Ibis-Servidor";

    /// <summary>
    /// Sin la clave de la central configurada no se firma nada.
    /// </summary>
    public bool Configurado => !string.IsNullOrWhiteSpace(_configuracion["Settings:Ibis:ClaveCentral"]);

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, for both the body sent and
    /// the one read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _clientes;
    private readonly IConfiguration _configuracion;
    private readonly ConfiguracionRemotaCentral _central;

    /// <summary>
    /// Le pide algo a la central y vuelve con lo que dijo, sin deserializar: los endpoints
    /// que el cliente nunca lee forman un solo reenvío.
    /// </summary>
    public async Task<(int Status, string Cuerpo)> PedirAsync(HttpMethod metodo, string ruta, object? cuerpo,
        HttpContext pedido, CancellationToken ct, string? alias = null)
    {
        using HttpRequestMessage mensaje = new(metodo, $"{_central.UrlCentral}/ibis/central/{ruta}");
        // Sent even when Configurado is false; in that case the header carries an empty or null
        // value.
        mensaje.Headers.TryAddWithoutValidation(EncabezadoClave, _configuracion["Settings:Ibis:ClaveCentral"]);
        // The browser's IP is forwarded so the central can apply its IP check to the original
        // caller, not to this server.
        mensaje.Headers.TryAddWithoutValidation(EncabezadoIp, LandingDiagnosticoMinimalController.IpCliente(pedido));
        mensaje.Headers.TryAddWithoutValidation(EncabezadoServidor, _configuracion["Settings:UrlPublicaApi"] ?? "");
        if (!string.IsNullOrWhiteSpace(alias))
            mensaje.Headers.TryAddWithoutValidation(EncabezadoAlias, alias);

        if (cuerpo is not null)
            mensaje.Content = JsonContent.Create(cuerpo, options: Json);

        try
        {
            using HttpResponseMessage respuesta = await _clientes.CreateClient("configuracion-remota").SendAsync(mensaje, ct);
            // Any status, including 4xx and 5xx, is passed through with its body untouched; only a
            // transport failure is replaced.
            return ((int)respuesta.StatusCode, await respuesta.Content.ReadAsStringAsync(ct));
        }
        catch (Exception excepcion) when (excepcion is HttpRequestException or TaskCanceledException)
        {
            // A timeout or cancellation by ct also ends up here, so a cancelled request reports
            // 503 rather than throwing.
            MyLogger.logger.Error(excepcion, "Ibis: la central no contestó {Ruta}", ruta);
            return (StatusCodes.Status503ServiceUnavailable,
                JsonSerializer.Serialize(new MensajeRespuestaGenericoDTO<string>("No pudimos completar el pedido. Probá de nuevo en un rato.")));
        }
    }

    /// <summary>
    /// El mismo pedido, pero el cuerpo vuelve deserializado —para los que el cliente lee:
    /// el cuestionario, la conmutación…—. Un cuerpo que no es el de siempre o un pedido
    /// fallido se devuelve como vino, sin romperse en el medio.
    /// </summary>
    public async Task<(int Status, string Cuerpo, T? Datos)> PedirAsync<T>(HttpMethod metodo, string ruta, object? cuerpo,
        HttpContext pedido, CancellationToken ct, string? alias = null) where T : class
    {
        (int status, string texto) = await PedirAsync(metodo, ruta, cuerpo, pedido, ct, alias);

        try
        {
            // Only a non-empty 2xx body is deserialized; an error or empty body gives null data
            // with its original status kept.
            return (status, texto, status is >= 200 and < 300 && texto.Length > 0
                ? JsonSerializer.Deserialize<T>(texto, Json)
                : null);
        }
        catch (JsonException)
        {
            // La central cayó en una página de error de su pipeline: se devuelve como
            // vino sin adornarlo, igual que los demás proxies.
            return (StatusCodes.Status502BadGateway, texto, null);
        }
    }
}
