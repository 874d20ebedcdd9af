using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.Tiendanube;

/// <summary>
/// Los pedidos autenticados a una tienda: lo que falla por tráfico o por un corte se vuelve
/// a pedir, lo que falta al leer o borrar no es un error, y lo demás se cuenta como viene.
/// </summary>
public sealed class TiendanubeApiTienda
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(30);

    /// <summary>Lo último que dijo la API de cada tienda sobre su ritmo: los pedidos que le quedan libres y el tope.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, (int Libre, int Tope)> Ritmos = new();

    private readonly HttpClient _http;
    private readonly string _base;
    private readonly string _token;

    /// <summary>El ritmo de la tienda según la última respuesta de la API, o null si todavía no hubo ninguna.</summary>
    public static (int Libre, int Tope)? Ritmo(long tiendaId) => Ritmos.TryGetValue(tiendaId, out var ritmo) ? ritmo : null;

    public TiendanubeApiTienda(HttpClient http, string baseTienda, string token)
    {
        _http = http;
        _base = baseTienda.TrimEnd('/');
        _token = token;
    }

    public async Task<JsonNode?> LeerAsync(string ruta, CancellationToken ct = default)
    {
        try { return (await EnviarAsync(HttpMethod.Get, ruta, null, ct)).Cuerpo; }
        catch (TiendanubeApiException ex) when (ex.Estado == 404) { return null; }
    }

    public async Task<JsonNode?> CrearAsync(string ruta, object cuerpo, CancellationToken ct = default) =>
        (await EnviarAsync(HttpMethod.Post, ruta, JsonContent.Create(cuerpo, options: Json), ct)).Cuerpo;

    public async Task<JsonNode?> CambiarAsync(string ruta, object cuerpo, CancellationToken ct = default) =>
        (await EnviarAsync(HttpMethod.Put, ruta, JsonContent.Create(cuerpo, options: Json), ct)).Cuerpo;

    public async Task<JsonNode?> ParchearAsync(string ruta, object cuerpo, CancellationToken ct = default) =>
        (await EnviarAsync(HttpMethod.Patch, ruta, JsonContent.Create(cuerpo, options: Json), ct)).Cuerpo;

    public async Task<JsonNode?> FormularioAsync(HttpMethod metodo, string ruta, Dictionary<string, string> campos, CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        foreach (var (nombre, valor) in campos)
            form.Add(new StringContent(valor), nombre);
        return (await EnviarAsync(metodo, ruta, form, ct)).Cuerpo;
    }

    public async Task BorrarAsync(string ruta, CancellationToken ct = default)
    {
        // Borrar lo que ya no está cuenta como hecho.
        try { await EnviarAsync(HttpMethod.Delete, ruta, null, ct); }
        catch (TiendanubeApiException ex) when (ex.Estado == 404) { }
    }

    /// <summary>Cuántos hay, según el total que la API da en el encabezado, pidiendo una sola fila.</summary>
    public async Task<int> ContarAsync(string ruta, CancellationToken ct = default)
    {
        var (cuerpo, total) = await EnviarAsync(HttpMethod.Get, Con(ruta, "per_page=1"), null, ct);
        return total ?? (cuerpo as JsonArray)?.Count ?? 0;
    }

    /// <summary>Todas las filas, página por página, hasta <paramref name="tope"/>.</summary>
    public async Task<List<JsonObject>> TodosAsync(string ruta, int tope, CancellationToken ct = default)
    {
        const int PorPagina = 200;
        var filas = new List<JsonObject>();
        for (int pagina = 1; filas.Count < tope; pagina++)
        {
            JsonArray? lote;
            try { lote = (await EnviarAsync(HttpMethod.Get, Con(ruta, $"per_page={PorPagina}&page={pagina}"), null, ct)).Cuerpo as JsonArray; }
            catch (TiendanubeApiException ex) when (ex.Estado == 404) { break; }   // pasada la última página
            var objetos = lote?.OfType<JsonObject>().ToList() ?? [];
            filas.AddRange(objetos.Take(tope - filas.Count));
            if (objetos.Count < PorPagina) break;
        }
        return filas;
    }

    private static string Con(string ruta, string parametros) =>
        ruta + (ruta.Contains('?') ? "&" : "?") + parametros;

    private async Task<(JsonNode? Cuerpo, int? Total)> EnviarAsync(HttpMethod metodo, string ruta, HttpContent? contenido, CancellationToken ct)
    {
        // El contenido se lee una vez para poder mandarlo de nuevo si hay que repetir.
        byte[]? bytes = contenido == null ? null : await contenido.ReadAsByteArrayAsync(ct);
        MediaTypeHeaderValue? tipo = contenido?.Headers.ContentType;
        for (int intento = 1; ; intento++)
        {
            string url = ruta.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? ruta : _base + "/" + ruta.TrimStart('/');
            using var req = new HttpRequestMessage(metodo, url);
            req.Headers.TryAddWithoutValidation("Authentication", "bearer " + _token);
            req.Headers.TryAddWithoutValidation("User-Agent", "Sabio ERP");
            if (bytes != null)
            {
                req.Content = new ByteArrayContent(bytes);
                req.Content.Headers.ContentType = tipo;
            }
            using CancellationTokenSource corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
            corte.CancelAfter(Espera);
            using var res = await _http.SendAsync(req, corte.Token);
            string texto = await res.Content.ReadAsStringAsync(corte.Token);
            if (long.TryParse(_base[(_base.LastIndexOf('/') + 1)..], out long tienda)
                && res.Headers.TryGetValues("x-rate-limit-remaining", out var libres) && int.TryParse(libres.FirstOrDefault(), out int libre)
                && res.Headers.TryGetValues("x-rate-limit-limit", out var topes) && int.TryParse(topes.FirstOrDefault(), out int tope))
                Ritmos[tienda] = (libre, tope);
            if (res.IsSuccessStatusCode)
            {
                int? total = res.Headers.TryGetValues("x-total-count", out var v) && int.TryParse(v.FirstOrDefault(), out int n) ? n : null;
                return (string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto), total);
            }
            // El tráfico (429) se repite hasta cuatro veces; un corte (5xx), hasta dos.
            if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests && intento <= 4)
            {
                await Task.Delay(res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(Math.Pow(2, intento)), ct);
                continue;
            }
            if ((int)res.StatusCode >= 500 && intento <= 2)
            {
                await Task.Delay(TimeSpan.FromSeconds(intento * 2), ct);
                continue;
            }
            throw new TiendanubeApiException((int)res.StatusCode, texto.Length > 400 ? texto[..400] : texto);
        }
    }
}
