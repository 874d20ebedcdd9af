using Comunes;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SabioAPI.Services.CRM;

/// <summary>
/// La identidad de la aplicación de Mercado Pago y la conversación con Mercado Pago.
///
/// La identidad se lee de la configuración de la plataforma y, si allí no está, se usan los
/// valores de la plataforma guardados aquí.
/// </summary>
public sealed class MercadoPagoApp
{
    public MercadoPagoApp(
        IConfiguration configuration,
        IHttpClientFactory http)
    {
        _configuration = configuration;
        _httpFactory = http;
    }

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpFactory;

    /// <summary>
    /// El servidor central de "El Sabio", el que se usa cuando la configuración no da otro.
    /// </summary>
    public const string UrlCentralDeSabio = "https://central.example";

    /// <summary>
    /// El camino de la vuelta, bajo el servidor central: la dirección a la que Mercado Pago vuelve
    /// con el permiso.
    /// </summary>
    public const string RutaVolver = "mercadopago/volver";

    /// <summary>
    /// El camino de los avisos de Mercado Pago.
    /// </summary>
    public const string RutaAvisos = "webhooks/mercadopago";

    /// <summary>
    /// La ruta en el servidor central donde se anota el correo de una cuenta con su identificador.
    /// </summary>
    public const string RutaAnotar = "mercadopago/central/anotar";

    // ---- La aplicación de Mercado Pago ----

    /// <summary>
    /// La identidad de la aplicación de Mercado Pago por omisión. Se puede dar otra en la
    /// configuración: Settings:MercadoPago:ClientId, Settings:MercadoPago:ClientSecret y
    /// Settings:MercadoPago:ClaveAvisos.
    /// </summary>
    const string ClientIdDeSabio = "YOUR_MERCADOPAGO_CLIENT_ID";
    const string ClientSecretDeSabio = "YOUR_MERCADOPAGO_CLIENT_SECRET";

    /// <summary>
    /// La llave con que Mercado Pago firma sus avisos, aparte de las de la aplicación. Vacía por
    /// omisión: sin configurarla no hay llave.
    /// </summary>
    const string ClaveAvisosDeSabio = "";

    // ---- La configuración ----

    /// <summary>
    /// Lee un valor de la configuración; si no está, devuelve <paramref name="deSabio"/>, y si
    /// tampoco hay, null.
    /// </summary>
    string Valor(string clave, string deSabio = "")
    {
        // Blank or whitespace-only settings count as absent, so an empty entry in configuration
        // falls back to the built-in value instead of overriding it.
        var guardado = _configuration[$"Settings:MercadoPago:{clave}"]?.Trim();

        // An empty fallback also yields null, so callers test for null only and never see an empty
        // string.
        return guardado is { Length: > 0 } ? guardado : deSabio is { Length: > 0 } ? deSabio : null;
    }

    public string ClientId
    {
        get => this.Valor("ClientId", ClientIdDeSabio);
    }

    string ClientSecret
    {
        get => this.Valor("ClientSecret", ClientSecretDeSabio);
    }

    public string ClaveAvisos
    {
        get => Valor("ClaveAvisos", ClaveAvisosDeSabio);
    }

    /// <summary>
    /// Si hay con qué conectar: sin el identificador y el secreto no hay identidad, y sin ella no
    /// hay a dónde mandar a nadie a dar permiso.
    /// </summary>
    public bool Configurada
    {
        // Both must resolve to non-null; the access key exchange and signing refuse to run
        // otherwise.
        get => ClientId is not null && ClientSecret is not null;
    }

    /// <summary>
    /// El servidor central. Por omisión el de la plataforma.
    /// </summary>
    public string UrlCentral
    {
        get => (Valor("UrlCentral") ?? UrlCentralDeSabio).TrimEnd('/');
    }

    /// <summary>
    /// La dirección a la que Mercado Pago vuelve con el permiso, bajo el servidor central.
    /// </summary>
    public string RedirectUri
    {
        get => $"{UrlCentral}/{RutaVolver}";
    }

    string BaseApi
    {
        get => (Valor("BaseUrl") ?? "https://api.mercadopago.com").TrimEnd('/');
    }

    string BaseAuth
    {
        get => (Valor("AuthUrl") ?? "https://auth.mercadopago.com").TrimEnd('/');
    }

    /// <summary>
    /// La dirección a la que se manda a la persona para que dé el permiso, con el estado y la
    /// prueba que se le añade al final.
    /// </summary>
    public string UrlAutorizar
    (string state,
        string pkce)
    {
        // The pkce part is appended verbatim with no escaping, so the caller must pass it already
        // formatted as query text, including its leading "&".
        return $"{BaseAuth}/authorization?client_id={Uri.EscapeDataString(ClientId ?? "")}" +
        $"&response_type=code&platform_id=mp" +
        $"&state={Uri.EscapeDataString(state)}" +
        $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}{pkce}";
    }

    // ---- El intercambio: el código por las llaves, y las llaves por otras nuevas ----

    public Task<MercadoPagoCanje> CanjearAsync
    (string codigo,
        string verificador,
        CancellationToken ct = default)
    {
        return PedirTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = codigo,
            ["redirect_uri"] = RedirectUri,
            ["code_verifier"] = verificador,
        },
        ct);
    }

    public Task<MercadoPagoCanje> RenovarAsync
        (string refreshToken,
        CancellationToken ct = default)
    {
        return PedirTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        },
        ct);
    }

    async Task<MercadoPagoCanje> PedirTokenAsync(Dictionary<string, string> pedido, CancellationToken ct)
    {
        if (!this.Configurada)
        {
            return new MercadoPagoCanje(null, null, null, 0,
                "este servidor no tiene la aplicación de Mercado Pago");
        }

        // Client credentials are added here rather than by the callers, so they are written last
        // and overwrite any same-named key the caller put in.
        pedido["client_id"] = ClientId;
        pedido["client_secret"] = ClientSecret;

        var http = _httpFactory.CreateClient("mercadopago");

        using var respuesta = await http.PostAsJsonAsync($"{BaseApi}/oauth/token", pedido, Json, ct);

        if (!respuesta.IsSuccessStatusCode)
        {
            var mensaje = await respuesta.Content.ReadAsStringAsync(ct);
            // Only the first 300 characters of the error body are logged, to keep a large error
            // page out of the log.
            MyLogger.logger.Warning("Mercado Pago no dio el token ({Grant}): {Estado} {Detalle}", pedido["grant_type"],
            (int) respuesta.StatusCode, mensaje.Length > 300 ? mensaje.Substring(0, 300) : mensaje);

            return new MercadoPagoCanje(null, null, null, 0, "Mercado Pago no aceptó el permiso");
        }

        var datos = await respuesta.Content.ReadFromJsonAsync<MercadoPagoToken>(Json, ct);

        // An accepted response without an access token is still reported as a failure, with a
        // reason and a zero account id.
        return string.IsNullOrEmpty(datos?.AccessToken)
            ? new MercadoPagoCanje(null, null, null, 0, "Mercado Pago no devolvió el token")
            : new MercadoPagoCanje(
                datos.AccessToken,
                datos.RefreshToken,
                datos.ExpiresIn > 0 ? DateTime.Now.AddSeconds(datos.ExpiresIn) : null,
                datos.UserId,
                null);
    }

    /// <summary>
    /// El margen con que se renueva el permiso antes de que venza.
    /// </summary>
    public static readonly TimeSpan RenovarAntes = TimeSpan.FromDays(15);

    /// <summary>
    /// Las opciones web, sin escribir los valores nulos; los nombres de Mercado Pago se dan campo
    /// por campo.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Field names come from the attributes; the web defaults alone would look for camelCase names
    /// and miss these snake_case keys.
    /// </summary>
    sealed class MercadoPagoToken
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; set; }

        [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; }

        [JsonPropertyName("expires_in")] public long ExpiresIn { get; set; }

        [JsonPropertyName("user_id")] public long UserId { get; set; }
    }

    // ---- Las firmas ----

    /// <summary>
    /// La firma de un dato con el secreto de la aplicación, en hexadecimal; null si no hay secreto.
    /// </summary>
    public string Firmar
        (long usuarioId,
        string servidor,
        long momento)
    {
        // The client secret doubles as the HMAC key, so changing the secret invalidates every
        // signature issued before the change.
        var secreto = ClientSecret;

        if (secreto is null)
        {
            return null;
        }

        // The "|" separators keep fields apart, e.g. (12, "a", 3) signs "12|a|3"; a server name
        // containing "|" could still make two inputs collide.
        var dato = $"{usuarioId}|{servidor}|{momento}";
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secreto), Encoding.UTF8.GetBytes(dato));

        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Si la firma es de este servidor y reciente.
    ///
    /// Es una firma de hash sobre los datos con el secreto compartido. El sello de tiempo acota
    /// una firma guardada para usarla después: a más de diez minutos de distancia ya no vale.
    /// </summary>
    public bool FirmaValida
        (long usuarioId,
        string servidor,
        long momento,
        string firma)
    {
        if (string.IsNullOrWhiteSpace(firma))
        {
            return false;
        }

        if (Firmar(usuarioId, servidor, momento) is not { } esperada)
        {
            return false;
        }

        // The window is symmetric: a timestamp up to 600 seconds in the future is also accepted,
        // to allow for clock drift between servers.
        var ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (Math.Abs(ahora - momento) > 600)
        {
            return false;
        }

        // Constant-time comparison keeps response timing from revealing how many leading
        // characters matched; the incoming signature is normalized to trimmed lowercase hex first.
        return CryptographicOperations.FixedTimeEquals
            (
            Encoding.ASCII.GetBytes(esperada),
            Encoding.ASCII.GetBytes(firma.Trim().ToLowerInvariant())
            );
    }
}
