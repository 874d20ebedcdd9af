/*
 * Client for the Anthropic Admin API. Every public method maps to an endpoint and funnels through
 * EnviarAsync, which reads the key from configuration on each call, applies the optional base URL,
 * sends the request and turns a non-success reply into AnthropicAdminException. List endpoints
 * page through ListarAsync using an after_id cursor, while the cost report pages by token and
 * folds its rows into dollar totals per workspace and day. Money travels in cents:
 * PonerLimiteAsync sends 12.345 dollars as 1234.5 cents, which Math.Round takes to "1234" by
 * rounding half to even, and CostosAsync divides amounts by 100. The class keeps no state beyond
 * the factory and configuration, so a changed key applies on the next call.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// El Admin API de Anthropic (organización, espacios de trabajo, claves, límites de gasto y el
/// informe de costos), con la Admin API key de <c>Settings:SabioIA:ConsumoAnthropic</c>. El cliente
/// HTTP es el con nombre "AnthropicAdmin"; <c>ConsumoAnthropic:Url</c>, si está, cambia su dirección.
/// </summary>
public sealed class AnthropicAdminApi
{
    public const string Seccion = "Settings:SabioIA:ConsumoAnthropic";

    /// <summary>
    /// Web defaults make property reads case-insensitive, and the snake_case policy maps a property
    /// named WorkspaceId to workspace_id.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _configuration;

    public AnthropicAdminApi(IHttpClientFactory http, IConfiguration configuration)
    {
        _http = http;
        _configuration = configuration;
    }

    /// <summary>
    /// The key is read from configuration and trimmed on every access, so a value made only of
    /// whitespace makes Configurada false.
    /// </summary>
    private string? Clave => _configuration[Seccion + ":AdminApiKey"]?.Trim();

    /// <summary>Sin Admin API key no hay panel.</summary>
    public bool Configurada => !string.IsNullOrEmpty(Clave);

    public Task<OrganizacionAnthropic> OrganizacionAsync(CancellationToken ct)
        => EnviarAsync<OrganizacionAnthropic>(HttpMethod.Get, "v1/organizations/me", null, ct);

    /// <summary>
    /// include_archived is always sent explicitly, as either true or false.
    /// </summary>
    public Task<List<EspacioAnthropic>> EspaciosAsync(bool conArchivados, CancellationToken ct)
        => ListarAsync<EspacioAnthropic>("v1/organizations/workspaces?include_archived=" + (conArchivados ? "true" : "false"), ct);

    public Task<EspacioAnthropic> CrearEspacioAsync(string nombre, string? color, Dictionary<string, string>? tags, CancellationToken ct)
        => EnviarAsync<EspacioAnthropic>(HttpMethod.Post, "v1/organizations/workspaces", Cuerpo(nombre, color, tags), ct);

    /// <summary>
    /// Updates also use POST. The id is escaped so that it stays a single path segment.
    /// </summary>
    public Task<EspacioAnthropic> CambiarEspacioAsync(string id, string? nombre, string? color, Dictionary<string, string>? tags, CancellationToken ct)
        => EnviarAsync<EspacioAnthropic>(HttpMethod.Post, "v1/organizations/workspaces/" + Uri.EscapeDataString(id), Cuerpo(nombre, color, tags), ct);

    /// <summary>
    /// The archive call sends an empty JSON object as its body rather than no body.
    /// </summary>
    public Task<EspacioAnthropic> ArchivarEspacioAsync(string id, CancellationToken ct)
        => EnviarAsync<EspacioAnthropic>(HttpMethod.Post, "v1/organizations/workspaces/" + Uri.EscapeDataString(id) + "/archive", new JsonObject(), ct);

    /// <summary>
    /// A null or empty espacioId lists the keys of every workspace.
    /// </summary>
    public Task<List<ClaveAnthropic>> ClavesAsync(string? espacioId, CancellationToken ct)
        => ListarAsync<ClaveAnthropic>("v1/organizations/api_keys" + (string.IsNullOrEmpty(espacioId) ? "" : "?workspace_id=" + Uri.EscapeDataString(espacioId)), ct);

    /// <summary>
    /// Only non-blank fields are sent; when both are blank, an empty object is posted.
    /// </summary>
    public Task<ClaveAnthropic> CambiarClaveAsync(string id, string? nombre, string? estado, CancellationToken ct)
    {
        var cuerpo = new JsonObject();
        if (!string.IsNullOrWhiteSpace(nombre)) cuerpo["name"] = nombre.Trim();
        if (!string.IsNullOrWhiteSpace(estado)) cuerpo["status"] = estado.Trim();
        return EnviarAsync<ClaveAnthropic>(HttpMethod.Post, "v1/organizations/api_keys/" + Uri.EscapeDataString(id), cuerpo, ct);
    }

    public Task<List<LimiteAnthropic>> LimitesAsync(CancellationToken ct)
        => ListarAsync<LimiteAnthropic>("v1/organizations/spend_limits", ct);

    /// <summary>El límite mensual de un espacio, en dólares; null lo deja sin límite.</summary>
    public Task<LimiteAnthropic> PonerLimiteAsync(string espacioId, decimal? usd, CancellationToken ct)
        => EnviarAsync<LimiteAnthropic>(HttpMethod.Post, "v1/organizations/spend_limits", new JsonObject
        {
            ["amount"] = usd is { } v ? Math.Round(v * 100m).ToString("0", CultureInfo.InvariantCulture) : null,
            ["period"] = "monthly",
            ["scope"] = new JsonObject { ["type"] = "workspace", ["workspace_id"] = espacioId },
        }, ct);

    /// <summary>
    /// El costo por espacio y por día, en dólares, de <paramref name="desde"/> a <paramref name="hasta"/>
    /// inclusive. El espacio null es el de por defecto.
    /// </summary>
    public async Task<Dictionary<(string? Espacio, DateOnly Dia), decimal>> CostosAsync(DateOnly desde, DateOnly hasta, CancellationToken ct)
    {
        var costos = new Dictionary<(string?, DateOnly), decimal>();
        // The window starts at midnight UTC on desde and ends at midnight after hasta, which is
        // what makes hasta inclusive; when desde and hasta are the same day, the window spans
        // exactly 24 hours.
        string inicio = desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00Z";
        string fin = hasta.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00Z";
        string? pagina = null;
        do
        {
            // The report is grouped by workspace_id and asks for up to 31 daily buckets per page;
            // the page token is appended only after the first request.
            string ruta = $"v1/organizations/cost_report?starting_at={inicio}&ending_at={fin}&group_by[]=workspace_id&limit=31"
                          + (pagina is null ? "" : "&page=" + Uri.EscapeDataString(pagina));
            JsonObject respuesta = await EnviarAsync<JsonObject>(HttpMethod.Get, ruta, null, ct);
            // When a page has no data array, it simply contributes no buckets.
            foreach (JsonNode? tramo in respuesta["data"]?.AsArray() ?? [])
            {
                // A bucket whose starting_at fails to parse is skipped. Parsing assumes and
                // adjusts to UTC, so the key is the UTC day.
                if (!DateTime.TryParse(tramo?["starting_at"]?.GetValue<string>(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dia)) continue;
                foreach (JsonNode? r in tramo?["results"]?.AsArray() ?? [])
                {
                    // The amount is read through ToString, so both a JSON number and a string
                    // parse. A row whose amount cannot be parsed is dropped.
                    if (!decimal.TryParse(r?["amount"]?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal centavos)) continue;
                    // A null workspace_id becomes the null key, which stands for the default
                    // workspace.
                    var clave = (r?["workspace_id"]?.GetValue<string?>(), DateOnly.FromDateTime(dia));
                    // Rows that share a key are added together: 150 and 250 cents for the same
                    // workspace and day give 4.00 dollars.
                    costos[clave] = costos.GetValueOrDefault(clave) + centavos / 100m;
                }
            }
            // Paging continues only while has_more is true and next_page is present; a missing
            // next_page ends the loop.
            pagina = respuesta["has_more"]?.GetValue<bool>() == true ? respuesta["next_page"]?.GetValue<string>() : null;
        } while (pagina is not null);
        return costos;
    }

    /// <summary>
    /// Blank name and color are left out. Non-null tags are always sent, so an empty dictionary
    /// goes out as {}.
    /// </summary>
    private static JsonObject Cuerpo(string? nombre, string? color, Dictionary<string, string>? tags)
    {
        var cuerpo = new JsonObject();
        if (!string.IsNullOrWhiteSpace(nombre)) cuerpo["name"] = nombre.Trim();
        if (!string.IsNullOrWhiteSpace(color)) cuerpo["display_color"] = color.Trim();
        if (tags is not null) cuerpo["tags"] = JsonSerializer.SerializeToNode(tags);
        return cuerpo;
    }

    /// <summary>
    /// Pages through a list endpoint 100 items at a time, passing the previous page's last_id as
    /// after_id, until has_more is no longer true or last_id is missing.
    /// </summary>
    private async Task<List<T>> ListarAsync<T>(string ruta, CancellationToken ct)
    {
        var todos = new List<T>();
        string? despues = null;
        do
        {
            // The separator keeps any query string already present in ruta, as with workspace_id
            // or include_archived.
            string separador = ruta.Contains('?') ? "&" : "?";
            JsonObject pagina = await EnviarAsync<JsonObject>(HttpMethod.Get,
                ruta + separador + "limit=100" + (despues is null ? "" : "&after_id=" + Uri.EscapeDataString(despues)), null, ct);
            // A page without a data array adds nothing to the result.
            todos.AddRange(pagina["data"]?.Deserialize<List<T>>(Json) ?? []);
            despues = pagina["has_more"]?.GetValue<bool>() == true ? pagina["last_id"]?.GetValue<string>() : null;
        } while (despues is not null);
        return todos;
    }

    private async Task<T> EnviarAsync<T>(HttpMethod metodo, string ruta, JsonNode? cuerpo, CancellationToken ct)
    {
        // The key is checked before any client is created, so calls made without a key fail with a
        // 401-coded exception and never reach the network.
        string clave = Clave ?? throw new AnthropicAdminException(HttpStatusCode.Unauthorized, "sin_clave",
            "Falta la Admin API key de Anthropic (" + Seccion + ":AdminApiKey).");

        HttpClient cliente = _http.CreateClient("AnthropicAdmin");
        // The trailing slash matters because relative paths resolve against BaseAddress, and
        // without it the base's last segment would be replaced.
        if (_configuration[Seccion + ":Url"] is { Length: > 0 } url)
            cliente.BaseAddress = new Uri(url.EndsWith('/') ? url : url + "/");

        using var pedido = new HttpRequestMessage(metodo, ruta);
        pedido.Headers.Add("x-api-key", clave);
        pedido.Headers.Add("anthropic-version", "2023-06-01");
        if (cuerpo is not null) pedido.Content = JsonContent.Create(cuerpo);

        using HttpResponseMessage respuesta = await cliente.SendAsync(pedido, ct);
        // The body is read before the status check so that it can supply the error details.
        string texto = await respuesta.Content.ReadAsStringAsync(ct);
        if (!respuesta.IsSuccessStatusCode)
        {
            string motivo = respuesta.ReasonPhrase ?? respuesta.StatusCode.ToString();
            string mensaje = texto;
            // When the body is not JSON, the error keeps the reason phrase and the raw text.
            try
            {
                JsonNode? error = JsonNode.Parse(texto)?["error"];
                motivo = error?["type"]?.GetValue<string>() ?? motivo;
                mensaje = error?["message"]?.GetValue<string>() ?? mensaje;
            }
            catch (JsonException) { }
            throw new AnthropicAdminException(respuesta.StatusCode, motivo, $"Anthropic respondió {(int)respuesta.StatusCode}: {mensaje}");
        }
        return JsonSerializer.Deserialize<T>(texto, Json)!;
    }
}
