using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Lo que este servidor sabe de la aplicación de Tiendanube: cómo la identifica, dónde
/// están los caminos (de la configuración), cómo se canjea el permiso de una tienda, cómo
/// se firma cada aviso y cómo entra cada pedido autenticado.
/// </summary>
public sealed class TiendanubeApp
{
    public const string ClienteHttp = "tiendanube";

    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClients;

    public TiendanubeApp(Microsoft.Extensions.Configuration.IConfiguration configuration, IHttpClientFactory httpClients)
    {
        _configuration = configuration;
        _httpClients = httpClients;
    }

    private string Valor(string clave, string porOmision = "") =>
        _configuration[$"Settings:Tiendanube:{clave}"]?.Trim() is { Length: > 0 } v ? v : porOmision;

    public string AppId => Valor("AppId");

    private string Secreto => Valor("ClientSecret");

    /// <summary>La base de la API de las tiendas (sin la tienda).</summary>
    public string Base => Valor("UrlApi", "https://api.tiendanube.com/v1").TrimEnd('/');

    /// <summary>Donde la tienda da el permiso y se canjea el código.</summary>
    public string BaseAutorizar => Valor("UrlAutorizar", "https://www.tiendanube.com/apps").TrimEnd('/');

    public bool Configurada => AppId.Length > 0 && Secreto.Length > 0;

    /// <summary>Lo que se le da al comercio para que abra Tiendanube y diga que sí.</summary>
    public string UrlAutorizar(string state) =>
        $"{BaseAutorizar}/{Uri.EscapeDataString(AppId)}/authorize?state={Uri.EscapeDataString(state)}";

    /// <summary>Al volver el comercio con el código, se cambia por la llave de la tienda.</summary>
    public async Task<TiendanubeCanje> CanjearAsync(string code, CancellationToken ct = default)
    {
        if (!Configurada)
            return new TiendanubeCanje(0, null, null, "este servidor no tiene cargada la aplicación de Tiendanube");

        HttpClient http = _httpClients.CreateClient(ClienteHttp);
        using CancellationTokenSource corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
        corte.CancelAfter(TimeSpan.FromSeconds(15));
        using HttpRequestMessage req = new(HttpMethod.Post, BaseAutorizar + "/authorize/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = AppId,
                ["client_secret"] = Secreto,
                ["grant_type"] = "authorization_code",
                ["code"] = code,
            }),
        };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using HttpResponseMessage res = await http.SendAsync(req, corte.Token);
        string texto = await res.Content.ReadAsStringAsync(corte.Token);

        JsonObject? datos = null;
        try { datos = JsonNode.Parse(texto) as JsonObject; }
        catch (JsonException) { }

        string? token = Texto(datos?["access_token"]);
        if (res.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(token) && long.TryParse(Texto(datos?["user_id"]), out long tienda))
            return new TiendanubeCanje(tienda, token, Texto(datos?["scope"]), null);

        string? motivo = Texto(datos?["error_description"]) ?? Texto(datos?["error"]) ?? $"respondió {(int)res.StatusCode}";
        MyLogger.logger.Error($"Tiendanube: no dio la llave ({(int)res.StatusCode}). {motivo} | app={AppId}");
        return new TiendanubeCanje(0, null, null, motivo);
    }

    /// <summary>
    /// Si el aviso viene firmado por Tiendanube: HMAC-SHA256 del cuerpo, tal cual llegó, con el
    /// secreto de la aplicación, en hexadecimal.
    /// </summary>
    public bool FirmaValida(byte[] cuerpo, string? firma)
    {
        if (!Configurada || string.IsNullOrWhiteSpace(firma))
            return false;
        byte[] esperada = HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secreto), cuerpo);
        byte[] dada;
        try { dada = Convert.FromHexString(firma.Trim()); }
        catch (FormatException) { return false; }
        return CryptographicOperations.FixedTimeEquals(esperada, dada);
    }

    /// <summary>Un pedido autenticado a una tienda con su llave.</summary>
    public TiendanubeApiTienda Api(long tiendaId, string token) =>
        new(_httpClients.CreateClient(ClienteHttp), $"{Base}/{tiendaId}", token);

    /// <summary>
    /// Null para lo que no es un valor JSON (objetos, listas, nulos); los que no son texto
    /// vuelven como su JSON, así 12345 da "12345" y true da "true".
    /// </summary>
    public static string? Texto(JsonNode? nodo)
    {
        if (nodo is not JsonValue valor)
            return null;
        return valor.TryGetValue<string>(out string? t) ? t : valor.ToJsonString().Trim('"');
    }

    /// <summary>Un momento como lo pide la API en los filtros (ISO 8601 con la zona), listo para la dirección.</summary>
    public static string Momento(DateTime momento) =>
        Uri.EscapeDataString(new DateTimeOffset(DateTime.SpecifyKind(momento, momento.Kind == DateTimeKind.Utc ? DateTimeKind.Utc : DateTimeKind.Local))
            .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture));
}
