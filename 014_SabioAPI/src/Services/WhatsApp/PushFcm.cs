using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Comunes;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Configuration;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.WhatsApp;

/*
 * Avisar al celular por notificaciones push de Firebase Cloud Messaging.
 *
 * El endpoint del suscriptor es "fcm:" + el token del dispositivo.
 *
 * La clave es el JSON de la cuenta de servicio de Firebase, en
 * Settings:Fcm:CuentaServicio.
 *
 * Dos modos:
 *
 *   - Sin clave: este servidor le pasa el token a la central y la central le pega
 *     a Google.
 *
 *   - Con clave: le pega a Google de este lado.
 */
public sealed class PushFcm
{
    private IConfiguration _configuration;
    private IHttpClientFactory _httpClients;
    private ConfiguracionRemotaCentral _central;

    /*
     * El endpoint que guardamos es "fcm:" seguido del token del celular.
     *
     * RutaCentral es la ruta de la central que recibe los avisos de otros servidores.
     */
    public const string Prefijo = "fcm:";
    public const string RutaCentral = "crm/push/central/enviar";
    public const string ClienteHttp = "push-fcm";

    /// <summary>
    /// Android TTL in FCM's duration format: 86400 seconds is one day before an undelivered notice
    /// is dropped.
    /// </summary>
    private const string Vida = "86400s";

    /*
     * El alcance que pide la cuenta de servicio.
     */
    private const string Alcance = "https://www.googleapis.com/auth/firebase.messaging";

    private readonly object _lock;
    /// <summary>
    /// Cached credential keyed by the exact JSON text, so a changed setting rebuilds it and an
    /// unchanged one reuses the token cache.
    /// </summary>
    private (string Json, string Proyecto, ITokenAccess Cuentas)? _cuenta;

    public PushFcm(IConfiguration configuration, IHttpClientFactory httpClients, ConfiguracionRemotaCentral central)
    {
        _configuration = configuration;
        _httpClients = httpClients;
        _central = central;
        _lock = new object();
    }

    /*
     * Dice si el endpoint es de la app (empieza con el prefijo de FCM).
     */
    public static bool EsDeApp(string? endpoint) => endpoint?.StartsWith(Prefijo, StringComparison.Ordinal) ?? false;

    /*
     * La clave de la cuenta de servicio de Firebase: el contenido del JSON. Si no
     * está configurada, null.
     */
    private string? Clave => _configuration["Settings:Fcm:CuentaServicio"]?.Trim() is { Length: > 0 } valor ? valor : null;

    /*
     * Le saca el prefijo al token que guardamos y arma los datos del aviso.
     *
     * Si la clave está acá, va directo a Google. Si no, y este servidor es la central,
     * falla; si no es la central, le pasa el aviso a la central.
     */
    public async Task<EnvioFcm> EnviarAsync(string endpoint, string alias, string payloadJson, CancellationToken ct)
    {
        // Assumes the caller already checked EsDeApp; an endpoint shorter than the prefix throws
        // here instead of returning an EnvioFcm.
        string token = endpoint[Prefijo.Length..];
        // Parsing happens before choosing a route, so a malformed payload throws the same way
        // whether the send is direct or relayed.
        var datos = Datos(alias, payloadJson);

        // A local key always wins, even on the central. The central with no key fails outright
        // rather than relaying to itself.
        return Clave is not null
            ? await DirectoAsync(token, datos, ct)
            : ConfiguracionRemotaCentral.EsCentral(_configuration)
                ? new EnvioFcm(false, false, "Falta la cuenta de servicio de Firebase en la central (Settings:Fcm:CuentaServicio).")
                : await PorLaCentralAsync(token, datos, ct);
    }

    /*
     * Le manda el aviso a Google con la cuenta de servicio de este servidor.
     */
    public async Task<EnvioFcm> DirectoAsync(string token, Dictionary<string, string> datos, CancellationToken ct)
    {
        try
        {
            if (Cuenta() is not { } servicio)
                return new EnvioFcm(false, false, "Este servidor no tiene la cuenta de servicio de Firebase.");

            // The URI argument is null because a scoped service-account credential does not need
            // the audience to mint a token.
            string acceso = await servicio.Cuentas.GetAccessTokenForRequestAsync(null, ct);

            var url = $"https://fcm.googleapis.com/v1/projects/{servicio.Proyecto}/messages:send";

            using var pedido = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new
                {
                    message = new
                    {
                        token,
                        data = datos,
                        android = new { priority = "HIGH", ttl = Vida },
                    },
                }),
            };

            pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", acceso);

            using var respuesta = await _httpClients.CreateClient(ClienteHttp).SendAsync(pedido, ct);

            return respuesta.IsSuccessStatusCode
                ? new EnvioFcm(true, false, "Aceptada por FCM.")
                : Rechazo(respuesta.StatusCode, await respuesta.Content.ReadAsStringAsync(ct));
        }
        catch (Exception ex) when (ex is TokenResponseException or InvalidOperationException or JsonException or ArgumentException or FormatException)
        {
            MyLogger.logger.Error(ex, "[FCM] La cuenta de servicio de Firebase no sirve");
            return new EnvioFcm(false, false, "La cuenta de servicio de Firebase no sirve.");
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            /*
             * Google no responde, o la llamada se cortó en la mitad.
             */
            MyLogger.logger.Warning(ex, "[FCM] No se pudo llegar a Google");
            return new EnvioFcm(false, false, ex.Message);
        }
    }

    /*
     * Le pasa el aviso a la central, con la identidad y la llave de este servidor.
     */
    private async Task<EnvioFcm> PorLaCentralAsync(string token, Dictionary<string, string> datos, CancellationToken ct)
    {
        var identidad = ConfiguracionRemotaCanal.IdentidadDeEsteServidor();

        if (identidad is not { } par)
            return new EnvioFcm(false, false, "Este servidor todavía no se anunció a la central.");

        try
        {
            var respuesta = await _httpClients.CreateClient(ClienteHttp)
                .PostAsJsonAsync($"{_central.UrlCentral}/{RutaCentral}",
                    new PushCentralRequestDTO { Id = par.Item1, Llave = par.Item2, Token = token, Datos = datos }, ct);

            // PostAsJsonAsync returns the response before the using, so it is disposed here to
            // cover every return path.
            using (respuesta)
            {
                /*
                 * Si la central no acepta el aviso, se deja un warning con el código.
                 */
                if (!respuesta.IsSuccessStatusCode)
                {
                    MyLogger.logger.Warning("[FCM] La central contestó {Estado} a un aviso de este servidor", (int)respuesta.StatusCode);

                    return new EnvioFcm(false, false, $"La central contestó {(int)respuesta.StatusCode}.");
                }

                var resultado = await respuesta.Content.ReadFromJsonAsync<PushCentralResultDTO>(ct);

                // A success status with an empty or null body counts as not delivered and not
                // expired.
                return new EnvioFcm(
                    resultado?.Entregado ?? false,
                    resultado?.TokenVencido ?? false,
                    resultado?.Detalle ?? "La central no dijo qué pasó.");
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or JsonException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            /*
             * La central no responde, o la llamada se cortó en la mitad.
             */
            MyLogger.logger.Warning(ex, "[FCM] No se pudo llegar a la central");
            return new EnvioFcm(false, false, ex.Message);
        }
    }

    /*
     * Carga la cuenta de servicio la primera vez y la guarda. Si el JSON cambió, se
     * carga de vuelta.
     */
    private (string Json, string Proyecto, ITokenAccess Cuentas)? Cuenta()
    {
        // Reads the setting on each call, outside the lock, so a configuration reload is picked up
        // without a restart.
        if (Clave is not { } json)
            return null;

        lock (_lock)
        {
            // A parse failure throws before _cuenta is assigned, so the previous credential stays
            // and the next call retries.
            if (_cuenta?.Json != json)
            {
                /*
                 * El proyecto sale del project_id de la cuenta de servicio.
                 */
                var proyecto = JsonNode.Parse(json)?["project_id"]?.GetValue<string>() ??
                    throw new InvalidOperationException("La clave no trae project_id.");

                _cuenta = (json, proyecto, GoogleCredential.FromJson(json).CreateScoped(Alcance));
            }

            return _cuenta;
        }
    }

    /*
     * FCM contesta el error en details con un errorCode: un 404, UNREGISTERED o
     * SENDER_ID_MISMATCH quieren decir que el token ya no sirve y que se lo dé de baja.
     */
    private static EnvioFcm Rechazo(HttpStatusCode estado, string cuerpo)
    {
        string codigo = string.Empty;
        try
        {
            var detalles = JsonNode.Parse(cuerpo)?["error"]?["details"]?.AsArray();
            // Takes the first detail that has an errorCode. With no body, an unparseable body or
            // no details the code stays empty.
            codigo = detalles?.Select(d => d?["errorCode"]?.GetValue<string>()).FirstOrDefault(c => c is not null) ?? string.Empty;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }

        // A 404 alone is enough to mark the token expired, whatever the body says.
        bool paraBajar = estado == HttpStatusCode.NotFound || codigo is "UNREGISTERED" or "SENDER_ID_MISMATCH";
        if (paraBajar)
        {
            return new EnvioFcm(false, true, "El teléfono ya no recibe con ese token: se dio de baja.");
        }

        MyLogger.logger.Warning("[FCM] Google contestó {Estado} {Error}", (int)estado, codigo);
        // TrimEnd drops the trailing space when there is no code, e.g. "FCM contestó 500".
        return new EnvioFcm(false, false, $"FCM contestó {(int)estado} {codigo}".TrimEnd());
    }

    /*
     * Mete la alias en los datos y pasa los valores del payload a texto: los que ya
     * son texto van tal cual, los demás como JSON.
     */
    private static Dictionary<string, string> Datos(string alias, string payloadJson)
    {
        // alias is set first, so a payload key named "alias" overwrites it.
        var datos = new Dictionary<string, string> { ["alias"] = alias };
        var payload = JsonNode.Parse(payloadJson)?.AsObject() ?? [];

        foreach (var (nombre, valor) in payload)
        {
            if (valor is not null)
            {
                // FCM data values must be strings. For {"n":3,"t":"hi","o":{"a":1}} this gives
                // n="3", t="hi", o="{\"a\":1}". JSON nulls are skipped.
                datos[nombre] = valor is JsonValue v && v.TryGetValue<string>(out var texto)
                    ? texto
                    : valor.ToJsonString();
            }
        }

        return datos;
    }
}
